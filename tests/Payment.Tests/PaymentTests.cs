/*
 * Tests for the card payment terminal and for the RTP protocol layer beneath it.
 * PaymentTerminalTests drive PaymentTerminal over a fake adapter or the Zalmetix adapter. Watch
 * records the SettlementComplete and AlertEvent events into lists for the assertions, and
 * Preauthorized writes reserved rows straight into the repository so purchase, cancel and retry
 * paths run without a real reservation. RtpTests declare message definitions inline and feed
 * frames to RtpTerminalPool, either as buffers in process or over a loopback TCP connection, then
 * check decoding, sequence numbers and connect and disconnect events. Both classes share the
 * "Payment" collection, so their tests never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Xunit;
using Zalmetix.RTP.Native;
using Zalmetix.RTP.Native.Client;
using Zalmetix.RTP.Native.Impl;
using Zalmetix.RTP.Native.Msg;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Payment;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Payment.Tests
{
    /// <summary>
    /// Each test runs in its own temp folder as the current directory (the payment database lands
    /// in its state/zenvibex); the providers are process-wide, hence one collection.
    /// </summary>
    [Collection("Payment")]
    public class PaymentTerminalTests : IDisposable
    {
        /// <summary>
        /// Captured at field initialisation, before the constructor changes the current directory,
        /// so Dispose can restore it.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// The GUID in "N" form makes the folder name unique per test instance; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "payment-" + Guid.NewGuid().ToString("N"));
        private readonly IPaymentDetailsRepository _repo;
        /// <summary>
        /// Shared by every PaymentTerminal and ZalmetixAdapter a test builds; tests change retry
        /// count, retry interval, port or connect timeout here before constructing them.
        /// </summary>
        private readonly PaymentTerminalSettings _settings = new PaymentTerminalSettings { Ip = "127.0.0.1" };
        /// <summary>
        /// One entry per SettlementComplete: success flag, reason text and the purchase amount with
        /// VAT as an integer, e.g. 10 plus 25 % VAT is 1250.
        /// </summary>
        private readonly List<(bool ok, string reason, uint amount)> _settlements = new List<(bool, string, uint)>();
        private readonly List<PaymentExceptionCode> _alerts = new List<PaymentExceptionCode>();

        public PaymentTerminalTests()
        {
            Directory.CreateDirectory(_dir);
            Directory.SetCurrentDirectory(_dir);
            // The providers are process-wide, so they are reset after the directory change to keep
            // an earlier test's instances out of this one.
            DatabaseSettingsProvider.Reset();
            PaymentTerminalProvider.Reset();
            _repo = PaymentDetailsRepositoryFactory.Create();
        }

        /// <summary>
        /// Undoes whatever a test may have set: the fake-adapter switch, the test settings and the
        /// folder; a failed delete is swallowed so cleanup never fails a test.
        /// </summary>
        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDir);
            PaymentTerminalProvider.Reset();
            PaymentTerminalProvider.UseFakeAdapter = false;
            ChargePointSettingsProvider.Reset();
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Returns the same terminal so it can wrap a constructor call; the handlers keep only the
        /// fields the assertions compare.
        /// </summary>
        private IPaymentTerminal Watch(IPaymentTerminal terminal)
        {
            terminal.SettlementComplete += (t, center, txRef, sId, ok, reason, purchase, cur) => _settlements.Add((ok, reason, purchase.IntAmountWithVAT));
            terminal.AlertEvent += (ex, t) => _alerts.Add(ex.Code);
            return terminal;
        }

        /// <summary>
        /// Stores a row as if the terminal had reserved 10 with no VAT in euros; because it
        /// bypasses the terminal, no event fires. That 0 % VAT is why later settlements here show
        /// 1000.
        /// </summary>
        private PaymentDetails Preauthorized(string txRef)
        {
            return _repo.Create(new PaymentDetails(7, new byte[] { 1, 2, 3 })
            {
                TransactionReference = txRef,
                PreauthorizationStatus = PreauthorizationStatus.Authorized,
                Preauthorization = new PaymentAmount(10m, 0m),
                Currency = Currency.Eur
            });
        }

        [Fact]
        public void UseFakeZalmetixTerminalAnswersUnpaidAndNothingIsStored()
        {
            // Card payment, terminal installed and terminal enabled are all switched on so the
            // provider builds a terminal; UseFakeAdapter then selects the fake Zalmetix adapter.
            var settings = new ChargePointSettings();
            settings.Payment.CreditCard.IsEnabled = true;
            settings.Payment.CreditCard.Terminal.IsInstalled = true;
            settings.Payment.CreditCard.Terminal.IsEnabled = true;
            ChargePointSettingsProvider.SetTestSettings(settings);
            PaymentTerminalProvider.UseFakeAdapter = true;
            var terminal = Watch(PaymentTerminalProvider.GetInstance());

            var pd = terminal.Preauthorize(new PaymentAmount(10m, 25m), Currency.Eur);

            // The fake Zalmetix terminal does not pay: the preauthorization fails with Unknown,
            // gets no database id and raises a single TransactionNotRepeated alert.
            Assert.Equal(PreauthorizationStatus.Failed, pd.PreauthorizationStatus);
            Assert.Equal(PaymentExceptionCode.Unknown, pd.LastErrorType);
            Assert.Null(pd.Id);
            Assert.Equal(new[] { PaymentExceptionCode.TransactionNotRepeated }, _alerts);
        }

        [Fact]
        public void FakeTerminalPreauthorizesAndCapturesThePurchasedAmount()
        {
            // With ShouldSucceed the adapter approves, so 10 plus 25 % VAT is reserved and stored
            // as 1250.
            var terminal = Watch(new PaymentTerminal(new FakePaymentTerminalAdapter { ShouldSucceed = true }, _repo, _settings));

            var pd = terminal.Preauthorize(new PaymentAmount(10m, 25m), Currency.Eur);

            Assert.Equal(PreauthorizationStatus.Authorized, pd.PreauthorizationStatus);
            var stored = _repo.Get(pd.Id.Value);
            Assert.Equal(TransactionType.PREAUTHORIZATION, stored.TransactionType);
            Assert.Equal(1250u, stored.Preauthorization.IntAmountWithVAT);
            Assert.Equal(pd.TransactionReference, stored.TransactionReference);

            // More than was reserved is capped at the reservation.
            terminal.ExecutePurchase(pd.TransactionReference, 77, new PaymentAmount(20m, 25m));

            // The asked-for 20 plus 25 % would be 2500, but the stored purchase and the settlement
            // both show 1250; the row also loses its RawData and keeps centre transaction id 77.
            stored = _repo.Get(pd.Id.Value);
            Assert.Equal(TransactionType.PURCHASE, stored.TransactionType);
            Assert.Equal(1250u, stored.Purchase.IntAmountWithVAT);
            Assert.Equal(77, stored.CenterTransactionId);
            Assert.Null(stored.RawData);
            Assert.Equal(new[] { (true, "", 1250u) }, _settlements);
        }

        [Fact]
        public void CancelAndZeroPurchaseReleaseTheReservation()
        {
            var terminal = Watch(new PaymentTerminal(new FakePaymentTerminalAdapter { ShouldSucceed = true }, _repo, _settings));
            // Two reservations take the two release paths: an explicit cancel and a purchase of
            // zero. Both must end as CANCELPREAUTHORIZATION with no settlement.
            var a = Preauthorized("tx-a");
            var b = Preauthorized("tx-b");

            terminal.CancelPreauthorization("tx-a");
            terminal.ExecutePurchase("tx-b", 5, new PaymentAmount(0m, 0m));

            foreach (var id in new[] { a.Id.Value, b.Id.Value })
            {
                var stored = _repo.Get(id);
                Assert.Equal(TransactionType.CANCELPREAUTHORIZATION, stored.TransactionType);
                Assert.Null(stored.RawData);
            }
            Assert.Empty(_settlements);
            // A purchase of a cancelled reservation is refused and alerted.
            terminal.ExecutePurchase(a.Id.Value);
            // The purchase by id of the row cancelled above produces no settlement, only this
            // alert.
            Assert.Equal(new[] { PaymentExceptionCode.TransactionNotRepeated }, _alerts);
        }

        [Fact]
        public void FailedPurchaseIsRetriedUntilItSucceeds()
        {
            // CodeToFail makes each adapter call fail with PaymentError until ShouldSucceed is set
            // further down.
            var adapter = new FakePaymentTerminalAdapter { CodeToFail = PaymentExceptionCode.PaymentError };
            var terminal = new PaymentTerminal(adapter, _repo, _settings);
            Watch(terminal);
            var pd = Preauthorized("tx-r");

            terminal.ExecutePurchase(pd.Id.Value);
            var stored = _repo.Get(pd.Id.Value);
            Assert.Equal(TransactionType.PURCHASE, stored.TransactionType);
            // Trace: the failed purchase leaves RetriesLeft at 3, a failed retry pass lowers it to
            // 2, and a successful pass sets it to 0 and drops the row from the retry list.
            Assert.Equal(3, stored.RetriesLeft);
            Assert.Equal(PaymentExceptionCode.PaymentError, stored.LastErrorType);
            Assert.Empty(_settlements);

            terminal.RetryFailedTransactions();
            Assert.Equal(2, _repo.Get(pd.Id.Value).RetriesLeft);

            adapter.ShouldSucceed = true;
            terminal.RetryFailedTransactions();
            stored = _repo.Get(pd.Id.Value);
            Assert.Equal(0, stored.RetriesLeft);
            Assert.Null(stored.RawData);
            Assert.Equal(new[] { (true, "", 1000u) }, _settlements);
            Assert.Empty(_repo.GetFailedTransactionsForRetry());
        }

        [Fact]
        public void LastFailedRetrySettlesAsFailedAndAlerts()
        {
            // With one retry allowed, the single failed pass uses it up: RetriesLeft 0, RawData
            // cleared, one PaymentError alert and a failed settlement whose reason begins with the
            // code's name.
            _settings.NumberOfRetriesForFailedTransactions = 1;
            var adapter = new FakePaymentTerminalAdapter { CodeToFail = PaymentExceptionCode.PaymentError };
            var terminal = new PaymentTerminal(adapter, _repo, _settings);
            Watch(terminal);
            var pd = Preauthorized("tx-f");

            terminal.ExecutePurchase(pd.Id.Value);
            terminal.RetryFailedTransactions();

            var stored = _repo.Get(pd.Id.Value);
            Assert.Equal(0, stored.RetriesLeft);
            Assert.Null(stored.RawData);
            Assert.Equal(new[] { PaymentExceptionCode.PaymentError }, _alerts);
            var s = Assert.Single(_settlements);
            Assert.False(s.ok);
            Assert.StartsWith("PaymentError", s.reason);
        }

        [Fact]
        public void RetriesRunAgainAfterStopAndStart()
        {
            // One hour keeps the timer from firing during the test, so only the explicit pass
            // lowers the count from 3 to 2; this shows a Start after a Stop leaves retries
            // working.
            _settings.RetryFailedTransactionsInterval = TimeSpan.FromHours(1);
            var terminal = new PaymentTerminal(new FakePaymentTerminalAdapter { CodeToFail = PaymentExceptionCode.PaymentError }, _repo, _settings);
            var pd = Preauthorized("tx-s");
            terminal.ExecutePurchase(pd.Id.Value);

            terminal.Start();
            terminal.Stop();
            terminal.Start();
            terminal.RetryFailedTransactions();
            terminal.Stop();

            Assert.Equal(2, _repo.Get(pd.Id.Value).RetriesLeft);
        }

        /// <summary>
        /// The payment database whose first read of failed transactions throws, as a locked
        /// database does.
        /// </summary>
        private class FirstReadFailsRepository : IPaymentDetailsRepository
        {
            private readonly IPaymentDetailsRepository _inner;
            /// <summary>
            /// Incremented with Interlocked because the retry timer reads from its own thread while
            /// SpinUntil polls the count.
            /// </summary>
            public int Reads;
            public FirstReadFailsRepository(IPaymentDetailsRepository inner) { _inner = inner; }
            /// <summary>
            /// Only the first call throws; every later call goes to the real repository.
            /// </summary>
            public List<PaymentDetails> GetFailedTransactionsForRetry() =>
                System.Threading.Interlocked.Increment(ref Reads) == 1 ? throw new InvalidOperationException("database is locked") : _inner.GetFailedTransactionsForRetry();
            public PaymentDetails Create(PaymentDetails paymentDetails) => _inner.Create(paymentDetails);
            public bool Update(PaymentDetails paymentDetails) => _inner.Update(paymentDetails);
            public PaymentDetails Get(uint id) => _inner.Get(id);
            public PaymentDetails Get(string transactionReference) => _inner.Get(transactionReference);
            public bool Delete(uint id) => _inner.Delete(id);
            public bool UpdateCenterTransactionId(string transactionReference, long? centerTransactionId) => _inner.UpdateCenterTransactionId(transactionReference, centerTransactionId);
        }

        [Fact]
        public void RetryTimerGoesOnAfterAPassThrows()
        {
            // With a 50 ms interval, a second read within 5 s shows that the pass which threw did
            // not stop the timer.
            _settings.RetryFailedTransactionsInterval = TimeSpan.FromMilliseconds(50);
            var repo = new FirstReadFailsRepository(_repo);
            var terminal = new PaymentTerminal(new FakePaymentTerminalAdapter(), repo, _settings);

            terminal.Start();
            bool again = System.Threading.SpinWait.SpinUntil(() => repo.Reads >= 2, 5000);
            terminal.Stop();

            Assert.True(again);
        }

        [Fact]
        public void UnreachableZalmetixTerminalFailsWithConnectionErrorCode()
        {
            // A loopback port nobody listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 makes the system pick a free port; stopping the listener straight away leaves
            // that port closed.
            listener.Start();
            _settings.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _settings.ConnectTimeout = TimeSpan.FromMilliseconds(300);
            var adapter = new ZalmetixAdapter(_settings);

            // ConnectTerminal itself reports TERMINAL_CONNECTION_ERROR, whereas PaymentTerminal
            // below turns the same failure into a TerminalNotConnected preauthorization with no id
            // and one alert.
            var ex = Assert.Throws<PaymentTerminalException>(() => adapter.ConnectTerminal());
            Assert.Equal(PaymentExceptionCode.TERMINAL_CONNECTION_ERROR, ex.Code);

            var terminal = Watch(new PaymentTerminal(adapter, _repo, _settings));
            var pd = terminal.Preauthorize(new PaymentAmount(1m, 0m), Currency.Eur);
            Assert.Equal(PreauthorizationStatus.Failed, pd.PreauthorizationStatus);
            Assert.Equal(PaymentExceptionCode.TerminalNotConnected, pd.LastErrorType);
            Assert.Null(pd.Id);
            Assert.Equal(new[] { PaymentExceptionCode.TerminalNotConnected }, _alerts);
        }
    }

    // RtpClientAdapter's connect signal is static, so its users run one at a time.
    [Collection("Payment")]
    public class RtpTests
    {
        /// <summary>
        /// Minimal connection token with a fixed session id; each test's single instance stands for
        /// one connection.
        /// </summary>
        private class Token : IConnectionToken
        {
            public int SessionId => 1;
            public object PendingFrame { get; set; }
        }

        [Fact]
        public void EncryptedEmvEventFrameArrivingInPiecesIsDecodedAndRaised()
        {
            // The loader knows only this event, which carries a result byte and a byte-array
            // field.
            var loader = new RtpMsgFormatLoader(new MsgDefinition("EMV-TRANSACTION-EVT", 0x0102, 0x33, MsgType.EVENT, 0,
                new MsgField("RESULT-FLD", FieldDecoder.Byte), new MsgField("TLV-FLD", FieldDecoder.Bytes)));
            // Filled with i * 7 so the 40 bytes are all distinct, which makes a search for them on
            // the wire meaningful.
            var tlv = new byte[40];
            for (int i = 0; i < tlv.Length; i++)
                tlv[i] = (byte)(i * 7);
            var frame = new RtpFrame(loader, "EMV-TRANSACTION-EVT", 9, (byte)0x18, tlv);
            var wire = new byte[frame.Length];
            // Only the first Length bytes of MessageBuffer form the frame, so exactly those are
            // copied.
            Array.Copy(frame.MessageBuffer, wire, wire.Length);
            // The body is AES encrypted: the TLV bytes do not show on the wire.
            Assert.Equal(-1, wire.AsSpan().IndexOf(tlv.AsSpan(0, 16)));

            var pool = new RtpTerminalPool(loader);
            var events = new List<(EmvTxnStatusType, byte[])>();
            pool.EmvEvent += (sender, terminal, status, data) => events.Add((status, data));
            var token = new Token();
            // The first call delivers only 5 bytes, an incomplete frame; the event may fire only
            // once the second call completes it, so exactly one entry is expected.
            pool.ReceiveBuffer(token, wire, 0, 5);
            pool.ReceiveBuffer(token, wire, 5, wire.Length - 5);

            var e = Assert.Single(events);
            Assert.Equal(EmvTxnStatusType.Declined, e.Item1);
            Assert.Equal(tlv, e.Item2);

            // A changed body byte fails the CRC check and raises nothing.
            wire[wire.Length - 1] ^= 0x01;
            // The whole altered frame arrives in one call, yet the event count must stay at one.
            pool.ReceiveBuffer(token, wire, 0, wire.Length);
            Assert.Single(events);
        }

        /// <summary>
        /// A terminal connected to the pool in process: every command is answered at once with
        /// result 0 unless drop says otherwise.
        /// </summary>
        private static ITerminal ConnectInProcess(Func<RtpFrame, bool> drop)
        {
            // Version and clearing commands with their replies; OnSendBuffer parses each outgoing
            // frame and, unless drop says otherwise, answers it with the same sequence number. The
            // version reply carries serialnr "T1", which is why GetTerminal("T1") finds the
            // terminal after ConnectionOpened.
            var loader = new RtpMsgFormatLoader(
                new MsgDefinition("VERSION-CMD", 1, 1, MsgType.COMMAND, 0, new MsgField("OPT-FLD", FieldDecoder.Byte)),
                new MsgDefinition("VERSION-MSG", 1, 1, MsgType.MESSAGE, 0,
                    new MsgField("RESULT-FLD", FieldDecoder.Byte), new MsgField("VERSION-FLD", FieldDecoder.String)),
                new MsgDefinition("EMV-CLEARING-CMD", 0x0102, 0x40, MsgType.COMMAND, 0,
                    new MsgField("TYPE-FLD", FieldDecoder.Byte), new MsgField("TLV-FLD", FieldDecoder.Bytes)),
                new MsgDefinition("EMV-CLEARING-MSG", 0x0102, 0x40, MsgType.MESSAGE, 0, new MsgField("RESULT-FLD", FieldDecoder.Byte)));
            var pool = new RtpTerminalPool(loader);
            var token = new Token();
            pool.OnSendBuffer += (t, buffer, offset, len) =>
            {
                var request = new RtpFrame(loader);
                request.Write(new MemoryStream(buffer, offset, (int)len));
                if (drop(request))
                    return;
                var reply = request.RtpHeader.Definition.Name == "VERSION-CMD"
                    ? new RtpFrame(loader, "VERSION-MSG", request.RtpHeader.SequenceNum, (byte)0, "serialnr=\"T1\"")
                    : new RtpFrame(loader, "EMV-CLEARING-MSG", request.RtpHeader.SequenceNum, (byte)0);
                // The reply is fed back inside the send handler, so each answer arrives before the
                // send returns.
                pool.ReceiveBuffer(t, reply.MessageBuffer, 0, (int)reply.Length);
            };
            pool.ConnectionOpened(token);
            return pool.GetTerminal("T1");
        }

        [Fact]
        public void TimedOutCommandDoesNotBlockItsSequenceNumberAfterWraparound()
        {
            bool dropping = true;
            // Only clearing commands are dropped, and only while the flag is set, so the version
            // exchange during connection still gets its answer.
            var terminal = ConnectInProcess(f => dropping && f.RtpHeader.Definition.Name == "EMV-CLEARING-CMD");

            // Sequence number 1 gets no answer.
            Assert.Throws<OperationTimeoutException>(() => terminal.EmvClearing(0, new byte[] { 1 }, 50));
            // Each of the 256 commands must be answered within 2 s; the last one reuses the
            // timed-out number, so it would fail if the timed-out command still held that number.
            dropping = false;
            // The 256th command after it has number 1 again and is answered.
            for (int i = 0; i < 256; i++)
                terminal.EmvClearing(0, new byte[] { 1 }, 2000);
        }

        [Fact]
        public void ClientLearnsTheSerialFromTheVersionReplyAndReportsThePeerClosing()
        {
            var loader = new RtpMsgFormatLoader(
                new MsgDefinition("VERSION-CMD", 1, 1, MsgType.COMMAND, 0, new MsgField("OPT-FLD", FieldDecoder.Byte)),
                new MsgDefinition("VERSION-MSG", 1, 1, MsgType.MESSAGE, 0,
                    new MsgField("RESULT-FLD", FieldDecoder.Byte), new MsgField("VERSION-FLD", FieldDecoder.String)));
            // The listener plays the terminal on a free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var pool = new RtpTerminalPool(loader);
            // A BlockingCollection lets the test wait up to 5 s for each event with TryTake.
            var events = new BlockingCollection<(ConnectEventType, string)>();
            pool.ConnectionEvent += (sender, terminal, type) => events.Add((type, terminal.SerialNumber));

            // Once connected, the client sends VERSION-CMD, which the peer reads and checks below.
            new RtpClientAdapter(pool).Connect((IPEndPoint)listener.LocalEndpoint, 2000);
            using (var peer = listener.AcceptTcpClient())
            {
                var request = new RtpFrame(loader);
                request.Write(peer.GetStream());
                Assert.Equal("VERSION-CMD", request.RtpHeader.Definition.Name);
                // The reply's text carries both model and serialnr, and the pool must take "AB12"
                // from it as the terminal's serial.
                var reply = new RtpFrame(loader, "VERSION-MSG", request.RtpHeader.SequenceNum, (byte)0, "model=\"x\" serialnr=\"AB12\"");
                peer.GetStream().Write(reply.MessageBuffer, 0, (int)reply.Length);

                Assert.True(events.TryTake(out var connected, 5000));
                Assert.Equal((ConnectEventType.Connect, "AB12"), connected);
                Assert.NotNull(pool.GetTerminal("AB12"));

                // The peer ends its side; the client reports the close and ends its own side too.
                var stream = peer.GetStream();
                // Shutting down the peer's send side gives the client end of stream. The client
                // must then raise Disconnect, remove the terminal and close its own side, which
                // the peer sees as a Read of 0 bytes within the 5 s receive timeout.
                peer.Client.Shutdown(SocketShutdown.Send);
                Assert.True(events.TryTake(out var closed, 5000));
                Assert.Equal((ConnectEventType.Disconnect, "AB12"), closed);
                Assert.Null(pool.GetTerminal("AB12"));
                peer.ReceiveTimeout = 5000;
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            listener.Stop();
        }
    }
}
