/*
 * Builds, encrypts, receives and decodes one protocol frame made of a fixed header and a body of
 * typed fields. To send, a constructor serializes the header and field values into frameBytes,
 * stamps the payload length and a CRC32, then AES-encrypts the body with the key chosen by the low
 * four bits of the flags byte. To receive, repeated Write calls fill the same buffer from a
 * stream: first the header, then as many body bytes as the header states. The body is then
 * decrypted, the CRC checked and the fields decoded into msgFieldValues. Both paths end by setting
 * isComplete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Zalmetix.RTP.Native.Utils;
using Zalmetix.RTP.Native.Msg;

namespace Zalmetix.RTP.Native.Impl
{
    public class RtpFrame
    {
        /// <summary>
        /// Byte offset of the flags byte in the header; its low four bits carry the key id.
        /// </summary>
        private const uint MSG_FLAG_FIELD_IDX = 4;
        /// <summary>
        /// Byte offset of the two-byte little-endian length field; the CRC32 field follows at
        /// offset 8.
        /// </summary>
        private const uint MSG_LENGTH_FIELD_IDX = 6;
        /// <summary>
        /// AES keys indexed by key id 0 to 14, each 16 bytes, so AES-128 is used. Key id 15 has no
        /// entry because it marks a frame sent without encryption.
        /// </summary>
        private static byte[][] Keys = new byte[][]{
        new byte[16], // KEY_PLACEHOLDER_0
        new byte[16], // KEY_PLACEHOLDER_1
        new byte[16], // KEY_PLACEHOLDER_2
        new byte[16], // KEY_PLACEHOLDER_3
        new byte[16], // KEY_PLACEHOLDER_4
        new byte[16], // KEY_PLACEHOLDER_5
        new byte[16], // KEY_PLACEHOLDER_6
        new byte[16], // KEY_PLACEHOLDER_7
        new byte[16], // KEY_PLACEHOLDER_8
        new byte[16], // KEY_PLACEHOLDER_9
        new byte[16], // KEY_PLACEHOLDER_10
        new byte[16], // KEY_PLACEHOLDER_11
        new byte[16], // KEY_PLACEHOLDER_12
        new byte[16], // KEY_PLACEHOLDER_13
        new byte[16], // KEY_PLACEHOLDER_14
        };

        private readonly IMsgFormatLoader msgFormatLoader;

        /// <summary>
        /// Working buffer: it receives raw bytes in Write, or holds the serialized frame while
        /// building, after which it is replaced by the exact-size encrypted frame.
        /// </summary>
        private byte[] frameBytes = new byte[5132];
        /// <summary>
        /// Count of valid bytes in frameBytes; while receiving it is also the offset of the next
        /// stream read.
        /// </summary>
        private int frameBytesWritePos = 0;
        private bool isComplete = false;
        private readonly Dictionary<string, Object> msgFieldValues = new Dictionary<string, Object>();

        /// <summary>
        /// Null until Write has read a full header. On receive it is parsed twice: once from the
        /// wire bytes to learn the body length, and again from the decrypted frame.
        /// </summary>
        private RtpFrameHeader rtpFrameHeader = null;


        public RtpFrame() { }
        public RtpFrame(IMsgFormatLoader msgFormatLoader)
        {
            this.msgFormatLoader = msgFormatLoader;
        }

        /// <summary>
        /// Looks up the definition by name; an unknown name throws rather than leaving an empty
        /// frame.
        /// </summary>
        public RtpFrame(IMsgFormatLoader msgFormatLoader, string msgName, byte sequenceNum, params Object[] fieldValues)
        {
            this.msgFormatLoader = msgFormatLoader;
            MsgDefinition msgFormat = msgFormatLoader.GetMsgDefinitionForMsgName(msgName);
            if (msgFormat != null)
            {
                buildFrameFromFields(msgFormat, sequenceNum, fieldValues);
            }
            else
            {
                throw new OperationProtocolException("No message named \"" + msgName + "\" in factory.");
            }
        }

        public RtpFrame(IMsgFormatLoader msgFormatLoader, MsgDefinition msgFormat, byte sequenceNum, params Object[] fieldValues)
        {
            this.msgFormatLoader = msgFormatLoader;
            buildFrameFromFields(msgFormat, sequenceNum, fieldValues);
        }

        public RtpFrameHeader RtpHeader
        {
            get { return rtpFrameHeader; }
        }

        public Dictionary<string, Object> BodyFields
        {
            get { return msgFieldValues; }
        }

        /// <summary>
        /// Get value of field as an Object
        /// </summary>
        /// <param name="fieldName">Name of field</param>
        /// <returns>field value</returns>
        /// <exception cref="OperationProtocolException">If no field named fieldName</exception>
        public Object GetBodyField(string fieldName)
        {
            try
            {
                return msgFieldValues[fieldName];
            }
            catch (KeyNotFoundException)
            {
                throw new OperationProtocolException("No field named \"" + fieldName + "\"");
            }
        }

        /// <summary>
        /// Get value of field as the specified type. 
        /// Since all messages have one of a predetermined set of field types
        /// this function should be safely usable
        /// </summary>
        /// <typeparam name="T">Object type of field</typeparam>
        /// <param name="fieldName">Name of field</param>
        /// <returns>Field value as instance of specified type</returns>
        /// <exception cref="OperationProtocolException">If no field with name or
        /// if field is not of specified type</exception>
        public T GetBodyField<T>(string fieldName)
        {
            Object result = GetBodyField(fieldName);
            // For value types the is test needs the exact stored type: a field stored as a boxed
            // int fails for T = long, and a null value fails for every T.
            if (result is T)
            {
                return (T)result;
            }
            else
            {
                throw new OperationProtocolException("Field \"" + fieldName + "\" is not of correct type.");
            }
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            // Needs a parsed header, so calling this on a frame that has not yet read its header
            // throws.
            result.Append("AID \t: ").Append(RtpHeader.AID).Append("\n");
            result.Append("CMD ID \t: ").Append(RtpHeader.CommandID).Append("\n");
            result.Append("SEQ \t: ").Append(RtpHeader.SequenceNum).Append("\n");
            result.Append("KEY ID \t: ").Append(RtpHeader.KeyID).Append("\n");
            foreach (MsgField f in RtpHeader.Definition.Fields)
            {
                result.Append(f.Name).Append(":");
                // Fields left undecoded by Write are missing from msgFieldValues; they print as a
                // conversion failure instead of aborting the dump.
                try
                {
                    result.Append(f.Decoder.asString(GetBodyField(f.Name)));
                }
                catch (OperationProtocolException e)
                {
                    result.Append("Failed to convert : " + e.Message);
                }
                result.Append("\n");
            }

            return result.ToString();
        }

        #region Frame Reader Interface
        public object Header
        {
            get { return rtpFrameHeader; }
        }

        public bool IsComplete
        {
            get { return isComplete; }
        }

        public long Length
        {
            get { return frameBytesWritePos; }
        }

        public byte[] MessageBuffer
        {
            get { return frameBytes; }
        }

        /// <summary>
        /// Meant to be called repeatedly as data arrives. Each call reads at most up to the end of
        /// the header or the end of the body, so bytes of a following frame stay in the stream. A
        /// read that returns zero leaves the state unchanged.
        /// </summary>
        public void Write(Stream stream)
        {
            if (IsComplete)
                throw new InvalidOperationException("Cannot write to completed frame");

            if (this.Header == null)
            {
                if (frameBytesWritePos < RtpFrameHeader.RTP_HEADER_LENGTH)
                {
                    frameBytesWritePos += stream.Read(frameBytes, frameBytesWritePos, RtpFrameHeader.RTP_HEADER_LENGTH - frameBytesWritePos);
                }
                if (frameBytesWritePos >= RtpFrameHeader.RTP_HEADER_LENGTH)
                {
                    // Parsed from the raw header, so Length is the on-wire body length, which is
                    // the ciphertext length for encrypted frames.
                    rtpFrameHeader = new RtpFrameHeader(this.msgFormatLoader, frameBytes);
                }
            }

            if (this.Header != null)
            {
                if (frameBytesWritePos < RtpFrameHeader.RTP_HEADER_LENGTH + rtpFrameHeader.Length)
                {
                    frameBytesWritePos += stream.Read(frameBytes, frameBytesWritePos, RtpFrameHeader.RTP_HEADER_LENGTH + rtpFrameHeader.Length - frameBytesWritePos);
                }
                if (frameBytesWritePos == RtpFrameHeader.RTP_HEADER_LENGTH + rtpFrameHeader.Length)
                {
                    // Decrypting yields a new array whose length field holds the plaintext length.
                    // Re-parsing the header from it makes Length match the plaintext body the
                    // fields are read from. Example: a 20-byte body travels as 32 cipher bytes;
                    // the wire header says 32 and the plain header says 20.
                    byte[] plainFrame = decryptFrame(frameBytes, 0, frameBytesWritePos);
                    rtpFrameHeader = new RtpFrameHeader(this.msgFormatLoader, plainFrame);
                    // The CRC field is set to all 0xFF before computing, matching the placeholder
                    // the sender had in place when it computed the checksum.
                    plainFrame[8] = 0xFF;
                    plainFrame[9] = 0xFF;
                    plainFrame[10] = 0xFF;
                    plainFrame[11] = 0xFF;
                    uint crc = ~Crc32.Compute(plainFrame, 0, plainFrame.Length);
                    if (this.rtpFrameHeader.CRC32 != crc)
                        throw new OperationProtocolException("Invalid CRC in frame. Expected " + crc + " received " + rtpFrameHeader.CRC32);

                    if (!rtpFrameHeader.Valid)
                        throw new OperationProtocolException("Invalid header data. Probably an unknown command");

                    try
                    {
                        BinaryReader reader = new BinaryReader(new MemoryStream(plainFrame, RtpFrameHeader.RTP_HEADER_LENGTH, (int)rtpFrameHeader.Length));
                        // Fields are decoded in definition order from the body bytes only.
                        foreach (var f in rtpFrameHeader.Definition.Fields)
                        {
                            try
                            {
                                Object value = f.Decoder.decode(reader);
                                msgFieldValues.Add(f.Name, value);
                            }
                            catch (Exception)
                            {
                                // A decode failure stops decoding but still completes the frame;
                                // the remaining fields are absent and GetBodyField throws for
                                // them.
                                break;
                            }
                        }

                    }
                    catch (IOException e)
                    {
                        throw new OperationProtocolException("Failed to read field from message.", e);
                    }
                    isComplete = true;
                }
                else if (frameBytesWritePos > RtpFrameHeader.RTP_HEADER_LENGTH + rtpFrameHeader.Length)
                {
                    throw new OperationProtocolException("Read more bytes from input stream than required!");
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns a new array with the header copied in clear, the body AES-encrypted with the key
        /// for the flags byte's low nibble, and the length field rewritten to the ciphertext
        /// length. Key id 15 returns a plain copy. Aes.Create defaults to CBC with PKCS7 padding,
        /// so a 20-byte body becomes 32 bytes and a 32-byte body becomes 48.
        /// </summary>
        private static byte[] encryptFrame(byte[] frameBuffer, int offset, int length)
        {
            byte cipherId = frameBuffer[MSG_FLAG_FIELD_IDX];
            byte keyId = (byte)(cipherId & 0xF); // only low 4 bits = key id
            byte[] output;
            if (keyId != 0xF)//15
            {
                // init vector
                frameBuffer[offset + MSG_LENGTH_FIELD_IDX] = (byte)0xFF;
                frameBuffer[(int)(offset + MSG_LENGTH_FIELD_IDX + 1)] = (byte)0xFF;
                // The IV is the first eight header bytes with the length field forced to 0xFF,
                // repeated twice. Because the length is forced, sender and receiver derive the
                // same IV even though one sees the plaintext length and the other the ciphertext
                // length. This also overwrites bytes 6 and 7 of the caller's buffer.
                byte[] iv = new byte[16];
                Buffer.BlockCopy(frameBuffer, offset, iv, 0, 8);
                Buffer.BlockCopy(frameBuffer, offset, iv, 8, 8);

                if (keyId >= Keys.Length)
                {
                    throw new OperationProtocolException("No key in active key store with id " + keyId);
                }
                ICryptoTransform encryptor = Aes.Create().CreateEncryptor(Keys[keyId], iv);
                byte[] temporary = encryptor.TransformFinalBlock(frameBuffer, offset + RtpFrameHeader.RTP_HEADER_LENGTH, length - RtpFrameHeader.RTP_HEADER_LENGTH);
                output = new byte[RtpFrameHeader.RTP_HEADER_LENGTH + temporary.Length];
                Buffer.BlockCopy(frameBuffer, offset, output, 0, RtpFrameHeader.RTP_HEADER_LENGTH);
                Buffer.BlockCopy(temporary, 0, output, RtpFrameHeader.RTP_HEADER_LENGTH, temporary.Length); // only header data not encrypted.

                // Little-endian, matching the BinaryWriter that wrote the length while building.
                output[6] = (byte)(temporary.Length & 0xFF);
                output[7] = (byte)((temporary.Length >> 8) & 0xFF);
            }
            else
            {
                output = new byte[length];
                Buffer.BlockCopy(frameBuffer, offset, output, 0, length);
            }
            return output;
        }

        /// <summary>
        /// Inverse of encryptFrame: it reads length bytes from frameBuffer at offset and returns a
        /// new array, or a plain copy for key id 15.
        /// </summary>
        private static byte[] decryptFrame(byte[] frameBuffer, int offset, int length)
        {
            byte cipherId = frameBuffer[MSG_FLAG_FIELD_IDX];
            byte keyId = (byte)(cipherId & 0xF); // only low 4 bits = key id
            byte[] output;
            if (keyId != 0xF)//15
            {
                // init vector
                frameBuffer[offset + MSG_LENGTH_FIELD_IDX] = (byte)0xFF;
                frameBuffer[(int)(offset + MSG_LENGTH_FIELD_IDX + 1)] = (byte)0xFF;
                // Same IV as encryptFrame. Forcing bytes 6 and 7 to 0xFF also overwrites the
                // received length field in frameBuffer, so MessageBuffer no longer shows it after
                // decryption.
                byte[] iv = new byte[16];
                Buffer.BlockCopy(frameBuffer, offset, iv, 0, 8);
                Buffer.BlockCopy(frameBuffer, offset, iv, 8, 8);

                if (keyId >= Keys.Length)
                {
                    throw new OperationProtocolException("No key in active key store with id " + keyId);
                }

                ICryptoTransform decryptor = Aes.Create().CreateDecryptor(Keys[keyId], iv);
                MemoryStream inputStream = new MemoryStream(frameBuffer, offset + RtpFrameHeader.RTP_HEADER_LENGTH, length - RtpFrameHeader.RTP_HEADER_LENGTH);
                CryptoStream cs = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read);
                BinaryReader reader = new BinaryReader(cs);
                // Sized to the whole frame, which is larger than the cipher body, so the unpadded
                // plaintext always fits.
                byte[] temporary = new byte[length];
                // A single CryptoStream.Read may return only part of the plain text, so read on
                // to the end.
                int tlen = cs.ReadAtLeast(temporary, length, false);

                // tlen is the plaintext body length after padding is removed; it replaces the
                // length field so the header matches the body that follows.
                output = new byte[RtpFrameHeader.RTP_HEADER_LENGTH + tlen];
                Buffer.BlockCopy(frameBuffer, offset, output, 0, RtpFrameHeader.RTP_HEADER_LENGTH);
                Buffer.BlockCopy(temporary, 0, output, RtpFrameHeader.RTP_HEADER_LENGTH, tlen); // only header data not encrypted.

                output[6] = (byte)(tlen & 0xFF);
                output[7] = (byte)((tlen >> 8) & 0xFF);
            }
            else
            {
                output = new byte[length];
                Buffer.BlockCopy(frameBuffer, offset, output, 0, length);
            }
            return output;
        }

        /// <summary>
        /// Values are matched to fields by position; a definition with repeated field names makes
        /// Dictionary.Add throw.
        /// </summary>
        private void buildFrameFromFields(MsgDefinition msgFormat, byte sequenceNum, Object[] fieldValues)
        {
            if (msgFormat.Fields.Length != fieldValues.Length)
            {
                throw new OperationProtocolException("Invalid arguments. Incorrect amount of field values.");
            }

            for (int i = 0; i < msgFormat.Fields.Length; i++)
            {
                msgFieldValues.Add(msgFormat.Fields[i].Name, fieldValues[i]);
            }

			// Writes in place into the 5132-byte frameBytes, so the header plus encoded body must
			// fit in it.
			MemoryStream ms = new MemoryStream(frameBytes);
			BinaryWriter writer = new BinaryWriter(ms);

			writer.Write(msgFormat.AID);
			writer.Write(msgFormat.CommandID);
			writer.Write(sequenceNum);
            byte flags = msgFormat.KeyID;
            if (msgFormat.Type == MsgType.MESSAGE)
                flags |= RtpFrameHeader.RTP_HEADER_MSG_FLAG;
            if (msgFormat.Type == MsgType.EVENT)
                flags |= RtpFrameHeader.RTP_HEADER_EVT_FLAG;
			writer.Write(flags); // flags
			writer.Write((byte)0); // reserved
			// Length placeholder, filled in once the body size is known.
			writer.Write((UInt16)0);
			// CRC placeholder of all ones. The CRC below is computed with it in place, which is
			// why the receiver sets these bytes to 0xFF before checking.
			writer.Write(0xFFFFFFFF); //CRC32

			foreach(MsgField f in msgFormat.Fields)
			{
				Object o = BodyFields[f.Name];
				// Null values pass the Add above and are only rejected here.
				if(o == null)
				{
					throw new OperationProtocolException("No value for field \""+f.Name+"\"");
				}
				f.Decoder.encode(writer, o);
			}

			// ms.Position is now the total frame size; the stream is then moved back to patch the
			// header.
			frameBytesWritePos = (int)ms.Position;
			ms.Position = MSG_LENGTH_FIELD_IDX; // write payload length
			writer.Write((UInt16)(frameBytesWritePos - RtpFrameHeader.RTP_HEADER_LENGTH));

			// Covers the header and plaintext body, with the real plaintext length but the CRC
			// placeholder still all ones.
			uint computedCRC = ~Crc32.Compute(frameBytes, 0, frameBytesWritePos);

			ms.Position = 8; // crc field
			writer.Write(computedCRC);

            // Replaces the buffer with the exact-size encrypted frame, so MessageBuffer and Length
            // describe what goes on the wire.
            frameBytes = encryptFrame(frameBytes, 0, frameBytesWritePos);

            // Parsed from the wire bytes, so its Length is the ciphertext length for encrypted
            // frames.
            rtpFrameHeader = new RtpFrameHeader(this.msgFormatLoader, frameBytes);
            frameBytesWritePos = frameBytes.Length;

			isComplete = true;
		}
	}


}
