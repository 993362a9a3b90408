namespace Zalmetix.RTP.Native
{

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;

    public class TlvTag
    {
        public byte[] Tag
        {
            get;
            set;
        }

        public byte[] Value
        {
            get;
            set;
        }

        public BerTlv Children
        {
            get;
            set;
        }
    }

#if PUBLICBUILD
    public
#endif
    class BerTlv
    {
        private List<TlvTag> tags = new List<TlvTag>();
        private const string INDENT = "  ";

        public List<TlvTag> getTags
        {
            get
            {
                return tags;
            }
        }

        public int TagCount
        {
            get
            {
                return tags.Count;
            }
        }

        public int EncodedLength
        {
            get
            {
                return this.Encode().Length;
            }
        }

        private byte[] ConvertToBCD(ulong value, int len)
        {
            byte[] valueBytes = Encoding.ASCII.GetBytes(value.ToString());
            if ((valueBytes.Length + 1) / 2 > len)
                throw new System.IO.InvalidDataException("Value to large for requested length");

            //need leading zero especially when len is odd
            byte[] bcd = new byte[len];

            int i = valueBytes.Length - 1;
            for (int j = len - 1; j >= 0; j--)
            {
                if (i > 0)
                {
                    bcd[j] = (byte)(((valueBytes[i - 1] - '0') << 4) | (valueBytes[i] - '0'));
                    i -= 2;
                }
                else if (i == 0)
                {
                    bcd[j] = (byte)(valueBytes[i] - '0');
                    break;
                }
            }

            return bcd;
        }

        /// <summary>
        /// Converts the value to a byte array preserving the correct endianness.
        /// Required when encoding multibyte values in EMV.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Byte representation of value</returns>
        private byte[] ConvertToBigEndianArray(uint value)
        {
            // Get bytes and reverse if necessary
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, 0, bytes.Length);
            }

            // Figure out how many zeroes are padding on MSB side
            int leadingZeros = 0;
            foreach (byte b in bytes)
            {
                if (b == 0x00)
                    leadingZeros++;
                else
                    break;
            } 

            if (leadingZeros == 4)
                leadingZeros = 1; // if we still have four leading zeros then the input value must be zero 

            // Create new array and populate using leading zeros count as our starting point
            int len = bytes.Length - leadingZeros;
            byte[] result = new byte[len];
            Array.Copy(bytes, bytes.Length - len, result, 0, len);
            return result;
        }


        /// <summary>
        /// Decodes a single tag in a buffer containing potentially multiple tags
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        private int DecodeSingle(byte[] data, int offset, int length, out TlvTag tag)
        {
            int tagSize = 1;

            // First byte of tag ID has 5 low bits set if 2 byte tag ID present
            if ((data[offset] & 0x1F) == 0x1F)
            {
                tagSize++;

                // Following bytes of tag ID have MSB set if another byte is present
                for (int cur = 1; cur < data.Length; cur++)
                {
                    if ((data[offset + cur] & 0x80) == 0x80)
                    {
                        tagSize++;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            byte[] tagBytes = new byte[tagSize];
            Array.Copy(data, offset, tagBytes, 0, tagSize);

            int lengthOffSet = offset + tagSize;
            int valueSize;
            int lengthSize;

            if (data[lengthOffSet] < 0x80)
            {
                lengthSize = 1;
                valueSize = data[lengthOffSet];
            }
            else
            {
                lengthSize = 1 + (0x7F & data[lengthOffSet]);

                byte[] valueSizeBytes = new byte[4];
                Int32 valueSizeByteLen = lengthSize - 1;
                if (valueSizeByteLen > 4)
                    throw new Exception("Length error in TLV package");

                for (int i = 0; i < valueSizeByteLen; i++)
                    valueSizeBytes[valueSizeByteLen - i - 1] = data[lengthOffSet + 1 + i];
                valueSize = BitConverter.ToInt32(valueSizeBytes, 0);
            }

            if (valueSize < 0 || valueSize > data.Length - (offset + tagSize + lengthSize))
                throw new Exception("Length error in TLV package");

            byte[] value = new byte[valueSize];
            Array.Copy(data, offset + tagSize + lengthSize, value, 0, valueSize);

            tag = new TlvTag()
            {
                Tag = tagBytes,
                Value = value
            };

            return tagSize + lengthSize + valueSize;
        }

        /// <summary>
        /// Decodes a byte array containing TLV elements into individual TLV tags which can be retrieved with getTags
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void Decode(byte[] data, int offset, int length)
        {
            int cur = 0;

            //empty data
            if (data.Length == 0)
            {
                return;
            }

            //continue decoding buffer until we've hit max length
            while (cur < length)
            {
                TlvTag tag;
                cur += DecodeSingle(data, offset + cur, length, out tag);

                if ((tag.Tag[0] & 0x20) == 0x20)
                {
                    tag.Children = new BerTlv();
                    tag.Children.Decode(tag.Value, 0, tag.Value.Length);
                }

                tags.Add(tag);
            }
        }

        /// <summary>
        /// Encodes accumulated tag data into a byte array that can be decoded using Decode
        /// </summary>
        /// <returns></returns>
        public byte[] Encode()
        {
            MemoryStream ms = new MemoryStream();

            foreach (TlvTag tlv in tags)
            {
                ms.Write(tlv.Tag, 0, tlv.Tag.Length);

                int byteCount = 0;
                if (tlv.Value.Length < 128)
                {
                    byteCount = 0;
                }
                else if (tlv.Value.Length < 256)
                {
                    byteCount = 1;
                }
                else if (tlv.Value.Length < 65536)
                {
                    byteCount = 2;
                }
                else if (tlv.Value.Length < 16777216)
                {
                    byteCount = 3;
                }
                else
                {
                    byteCount = 4;
                }

                if (byteCount == 0)
                {
                    ms.WriteByte((byte)tlv.Value.Length);
                }
                else
                {
                    ms.WriteByte((byte)(byteCount | 0x80));
                    for (int i = 0; i < byteCount; i++)
                    {
                        ms.WriteByte((byte)((tlv.Value.Length >> ((byteCount - 1 - i) * 8)) & 0xFF));
                    }
                }

                ms.Write(tlv.Value, 0, tlv.Value.Length);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Adds a tag with arbitrary value to the buffer
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="value"></param>
        public void AddTag(uint tag, byte[] value)
        {
            tags.Add(new TlvTag()
            {
                Tag = ConvertToBigEndianArray(tag),
                Value = value
            });
        }

        /// <summary> 
        /// Adds a single byte value, removing the need for cumbersome array initializers 
        /// </summary> 
        /// <param name="tag"></param> 
        /// <param name="value"></param> 
        public void AddByteTag(uint tag, byte value)
        {
            AddTag(tag, new byte[] { value });
        }

        /// <summary>
        /// Adds a value as a BCD sized to a specified number of bytes
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="value"></param>
        /// <param name="len"></param>
        public void AddBcdTag(uint tag, ulong value, int len)
        {
            AddTag(tag, ConvertToBCD(value, len));
        }

        /// <summary>
        /// Add a constructed tag (composite in smartcard terms ) which contains a sequence of other tags
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="children"></param>
        public void AddCompositeTag(uint tag, BerTlv children)
        {
            tags.Add(new TlvTag()
            {
                Tag = ConvertToBigEndianArray(tag),
                Value = children.Encode(),
                Children = children,
            });
        }

        /// <summary>
        /// Renders this object as a string containing the tags, values, lengths and nested children
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (TlvTag tag in tags)
            {
                sb.Append("Tag   : ").AppendLine(BitConverter.ToString(tag.Tag).Replace("-", ""));
                sb.Append("Value : ").Append(BitConverter.ToString(tag.Value).Replace("-", "")).AppendFormat(" ({0})", tag.Value.Length).AppendLine("");

                if (tag.Children != null)
                {
                    string[] childLines = tag.Children.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (string childLine in childLines)
                    {
                        sb.Append(INDENT).AppendLine(childLine);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Helper method to create the BERTLV data object used to initiate a transaction via the API.
        /// </summary>
        /// <param name="amount">Payment amount</param>
        /// <param name="extraTags">Optional additional tags (e.g. 9F02)</param>
        /// <returns></returns>
        public static byte[] CreateEMVPaymentTxnData(uint amount, BerTlv extraTags = null)
        {
            BerTlv bv = new BerTlv();
            bv.AddByteTag(0x9C, 0x00); // Transaction type
            bv.AddBcdTag(0x9F02, amount, 6);

            if (extraTags != null)
            {
                bv.tags.AddRange(extraTags.tags);
            }

            return bv.Encode();
        }

        /// <summary>
        /// Helper method to create the BERTLV data object used to initiate a Cashout transaction via the API.
        /// </summary>
        /// <param name="amount">Cashout amount</param>
        /// <param name="extraTags">Optional additional tags (e.g. 9F02)</param>
        /// <returns>BERTLV payload</returns>
        public static byte[] CreateEMVICRTxnData(uint amount, BerTlv extraTags = null)
        {
            BerTlv bv = new BerTlv();
            bv.AddByteTag(0x9C, 0x00); // Transaction type
            bv.AddBcdTag(0x9F02, amount, 6);

            if (extraTags != null)
            {
                bv.tags.AddRange(extraTags.tags);
            }

            return bv.Encode();
        }

        /// <summary>
        /// Helper method to get the transaction payload object
        /// </summary>
        /// <returns></returns>
        public static byte[] CreateEMVICRTxnDataNoAmount(BerTlv extraTags = null)
        {
            BerTlv bv = new BerTlv();
            bv.AddByteTag(0x9C, 0x00); // Transaction type

            if (extraTags != null)
            {
                bv.tags.AddRange(extraTags.tags);
            }

            return bv.Encode();
        }
    }
}
