/*
 * Talks to a card reader over a Communication link using framed request/response messages, AES-CBC
 * encrypted when a key was set before Connect. SendMessage and ReceiveMessage build and parse
 * frames. GetCard, GetLastCard, SetCard and WriteCards each do one request and reply under a lock
 * on this object, so the polling thread and dialog-driven transfers do not interleave frames or
 * the shared receive buffer. StartCardLoading runs a background poll that Disconnect stops by
 * clearing CardThread and pulsing it. ConnectDialog, DownloadCards and UploadCards run their work
 * on a Task while a modal WaitDialog blocks the UI thread, and the task closes that dialog when it
 * ends.
 */
using System;
using System.Linq;
using UtilsLib;
using AppLib.Lib.Comm;
using System.Windows;
using System.Threading.Tasks;
using WpfLib.Dialog;
using System.Threading;
using AppLib.Lib.IO;

namespace MelroFen.Objects
{
    public class ReaderProtocol : IDisposable
    {
        public delegate void CardAsyncCallback(CardInfo card, ReaderProtocol protocol);
        
        /// <summary>
        /// Used only when the configuration string has no port entry.
        /// </summary>
        public const int DefaultPort = 65534;

        private Communication CommInterface;
        private AesCrypto Encryptor = null;
        private AesCrypto Decryptor = null;
        /// <summary>
        /// Must be set through SetKey before Connect. Connect reads it only at connect time to
        /// decide whether the link is encrypted.
        /// </summary>
        private byte[] AesKey = null;

        public Exception CommException;

        private Thread CardThread;
        /// <summary>
        /// Receive frame assembly area. Its 260 bytes hold the longest possible frame: a length
        /// byte of 255 gives a total frame of 257 bytes.
        /// </summary>
        private byte[] AuxRecBuffer = new byte[260];

        /// <summary>
        /// Create new protocol instance.
        /// </summary>
        /// <param name="config">Communication configuration string</param>

        public ReaderProtocol(string config)
        {
            // A port entry is added only if the decoded configuration lacks one, so an explicit
            // port always wins over DefaultPort.
            var config_params = StringUtils.DecodeConfigString(config);
            if (!config_params.ContainsKey(NetUtils.cfgPort))
                config_params.Add(NetUtils.cfgPort, DefaultPort.ToString());

            CommInterface = new Communication(config_params);
        }

        public void SetKey(byte[] key)
        {
            AesKey = key;
        }


        public void Dispose()
        {
            try
            {
                // Disconnect first stops the polling thread, then the link is disposed. Exceptions
                // are swallowed, and CommInterface is nulled afterward, so IsConnected and the
                // other members must not be used after Dispose.
                this.Disconnect();
                if (CommInterface != null)
                    CommInterface.Dispose();
            }
            catch
            {; }
            CommInterface = null;
        }

        /// <summary>
        /// Get connection status
        /// </summary>

        public bool IsConnected
        {
            get
            {
                return CommInterface.IsConnected;
            }
        }

        /// <summary>
        /// Connect to reader.
        /// </summary>
        /// <returns>True for satisfactory</returns>

        public bool Connect()
        {
            bool r = false;

            if (CommInterface.Connect())
            {
                if (AesKey != null)
                {
                    // Both ciphers start from the IV the encryptor holds. That IV is transmitted
                    // raw as the first bytes on the link, before any framed message. Without a
                    // key, both ciphers are cleared so state from an earlier session is not
                    // reused.
                    Encryptor = new AesCBC(AesKey, null, 128);
                    Decryptor = new AesCBC(AesKey, Encryptor.InitVector, 128);
                    CommInterface.Transmit(Encryptor.InitVector);
                }
                else
                {
                    Encryptor = null;
                    Decryptor = null;
                }
                r = true;
            }

            return r;
        }

        void AbortConnectCallback(WaitDialog dialog, object param)
        {
            // Aborting the dialog closes the link that the connect task is using.
            CommInterface.Close();
        }


        /// <summary>
        /// Connect to reader with dialog.
        /// </summary>
        /// <param name="window">Parent window</param>
        /// <returns></returns>

        public bool ConnectDialog(Window window)
        {
            WaitDialog w = new WaitDialog(window);
            w.Owner = window;
            CommException = null;

            // The probe counts as success only if the link opens and reading card slot 1 returns a
            // parsed card. A connection that never answers in this protocol therefore still fails.
            Task<bool> task = new Task<bool>(delegate()
            {
                bool r = false;
                try
                {
                    if (Connect())
                        if (GetCard(CardList.FIRST_CARD_INDEX) != null)
                            r = true;
                }
                catch (Exception ex)
                {
                    // The exception is kept in CommException for the caller to inspect, and the
                    // method just returns false.
                    CommException = ex;
                }
                if (r)
                {
                    w.DialogMessage = App.LStr("Čtečka připojena");
                    // Leaves the success message visible for one second before the dialog closes.
                    Thread.Sleep(1000);
                }
                // Closing the dialog here lets ShowDialog return on the UI thread; the Wait below
                // then only collects the result.
                w.Abort();
                return r;
            });

            // The task is started only after the dialog and its abort handler are set up.
            // ShowDialog then blocks the UI thread until the task calls Abort.
            w.SetAbortEvent(AbortConnectCallback, task);
            w.HideProgress();
            w.DialogCaption = WpfLib.Lib.AppTitle();
            w.DialogMessage = App.LStr("Připojování");
            task.Start();
            w.ShowDialog();
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Send message to the reader.
        /// </summary>
        /// <param name="data">Message data</param>

        public void SendMessage(byte[] data)
        {
            // When not connected, the message is silently dropped, and a following ReceiveMessage
            // returns null.
            if (!CommInterface.IsConnected)
                return;

            // A frame is '*', a length byte equal to payload length plus 2, the payload, a
            // checksum byte and a carriage return. For payload {5}: l = 3, giving bytes 2A 03 05;
            // their sum is 0x32 and the checksum is ~0x32 = 0xCD, followed by 0D. The first l+1
            // bytes then sum to 0xFF modulo 256, which is what ReceiveMessage checks. The length
            // fits one byte only for payloads up to 253 bytes.
            byte[] buffer = new byte[data.Length + 4];
            int l = data.Length + 2;
            buffer[0] = (byte)'*';
            buffer[1] = (byte)l;
            Array.Copy(data, 0, buffer, 2, data.Length);
            int i, sum;
            for (i = 0, sum = 0; i < l; i++)
                sum += buffer[i];
            buffer[l] = (byte)~sum;
            buffer[l + 1] = (byte)'\r';

            // The whole frame, checksum and terminator included, is encrypted after the checksum
            // has been taken over the plaintext.
            if (Encryptor != null)
                Encryptor.Encode(buffer);
            CommInterface.Transmit(buffer);
        }

        /// <summary>
        /// Synchronously receive message from reader.
        /// </summary>
        /// <returns>Received data, null if message not received</returns>

        public byte[] ReceiveMessage()
        {
            if (!CommInterface.IsConnected)
                return null;

            // i is the next write position in AuxRecBuffer, and l is the expected total frame
            // length once the length byte has been seen.
            int i = 0, l = 0;
            var timeouts = CommInterface.Timeouts;
            int ret;
            // Each byte waits up to the link's start timeout. A negative result ends the loop, and
            // the method returns null, discarding any partial frame.
            while ((ret = CommInterface.ReceiveByte(timeouts.GetStartTimeout(0))) >= 0)
            {
                // Every byte is decrypted as it arrives, so the framing logic below works on
                // plaintext.
                if (Decryptor != null)
                    ret = Decryptor.Decode((byte)ret);

                switch (i)
                {
                    // Any byte is accepted as the frame start; the '*' marker is not checked.
                    case 0:
                        AuxRecBuffer[i++] = (byte)ret;
                        break;
                    case 1:
                        // A length below 3 cannot describe a frame with payload, so assembly
                        // restarts. Otherwise l = length + 2 is the full frame size; e.g. length
                        // 20 gives l = 22.
                        if (ret >= 3)
                        {
                            AuxRecBuffer[i++] = (byte)ret;
                            l = ret + 2;
                        }
                        else
                            i = 0;
                        break;
                    default:
                        // At the last position (i = l - 1) the byte must be the carriage return.
                        // Anything else there means the frame ran long, and assembly restarts from
                        // position 0.
                        if (i + 1 >= l)
                        {
                            if (ret == '\r')
                            {
                                // Sums the stored bytes from the start marker through the
                                // checksum. For a frame built as SendMessage does, the low byte of
                                // that sum is 0xFF.
                                int sum = 0;
                                for (var j = 0; j < i; j++)
                                    sum += AuxRecBuffer[j];
                                if ((sum & 0xff) != 0xff)
                                    continue;

                                // The payload is the frame minus marker, length, checksum and
                                // terminator. For l = 22 that is 18 bytes, starting at index 2.
                                byte[] rb = new byte[l - 4];
                                Array.Copy(AuxRecBuffer, 2, rb, 0, l - 4);
                                return rb;
                            }
                            i = 0; //zprava je delsi nez by mela
                            break;
                        }
                        AuxRecBuffer[i++] = (byte)ret;
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Read last inserted card.
        /// </summary>
        /// <returns>Card info or null</returns>

        public CardInfo GetLastCard()
        {
            // Locking on this keeps the send and its reply together when the polling thread and a
            // dialog task use the link at the same time.
            lock (this)
            {
                CardInfo ret = null;

                // Command 5 asks for the last inserted card. A valid reply is 18 bytes: the echoed
                // command, then 17 bytes of card data.
                SendMessage(new byte[] { 5 });

                byte[] rec;
                if ((rec = ReceiveMessage()) != null)
                    if (rec.Length == 18)
                        if (rec[0] == 5)
                            ret = new CardInfo(rec, 1, rec.Length - 1);

                return ret;
            }
        }

        /// <summary>
        /// Read card from the memory.
        /// </summary>
        /// <param name="index">Card index</param>
        /// <returns>Card info or null</returns>

        public CardInfo GetCard(int index)
        {
            lock (this)
            {
                CardInfo ret = null;

                // Command 2 reads the card at a slot. The 19-byte reply must echo both the command
                // and the slot index before the 17 card bytes are parsed. The index is cast to a
                // byte, so slots above 255 wrap.
                SendMessage(new byte[] { 0x02, (byte)(index) });

                byte[] rec;
                if ((rec = ReceiveMessage()) != null)
                    if (rec.Length == 19)
                        if (rec[0] == 0x02)
                            if (rec[1] == index)
                                ret = new CardInfo(rec, 2, rec.Length - 2);

                return ret;
            }
        }

        /// <summary>
        /// Download all cards from reader without using dialogs.
        /// </summary>
        /// <returns>Downloaded card data</returns>

        public CardList LoadAllCards()
        {
            try
            {
                CardList list = new CardList();
                // Reads slots 1..200 in order. Unlike DownloadCards, it returns the raw list
                // without removing duplicates or assigning Ids, and any exception yields null.
                for (int i = CardList.FIRST_CARD_INDEX; i <= CardList.LAST_CARD_INDEX; i++)
                {
                    // A card that is not read fails the whole download, as in DownloadCards.
                    var card = GetCard(i);
                    if (card == null)
                        return null;
                    list.Add(card);
                }
                return list;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Write card to the current set.
        /// </summary>
        /// <param name="index">Position index</param>
        /// <param name="card">Card to write or null</param>
        /// <returns>True for success</returns>
        public bool SetCard(int index, CardInfo card)
        {
            lock (this)
            {
                bool ret = false;
                // A null card sends nothing and reports failure.
                if (card != null)
                {
                    var data = card.Data;
                    // Command 1 carries the slot index and the card's raw Data. Success needs a
                    // two-byte reply that echoes the command and the index.
                    byte[] buffer = new byte[2 + data.Length];
                    buffer[0] = 0x01;
                    buffer[1] = (byte)index;
                    Array.Copy(data, 0, buffer, 2, data.Length);

                    SendMessage(buffer);

                    byte[] rec;
                    if ((rec = ReceiveMessage()) != null)
                        if (rec.Length == 2)
                            if (rec[0] == 0x01)
                                if (rec[1] == index)
                                    ret = true;
                }
                return ret;
            }
        }

        /// <summary>
        /// Write cards to EEPROM.
        /// </summary>
        /// <returns>True for success</returns>

        public bool WriteCards()
        {
            lock (this)
            {
                bool ret = false;

                // Command 3 follows the SetCard calls. A one-byte reply that echoes the command
                // means success.
                SendMessage(new byte[] { 0x03 });

                byte[] rec;
                if ((rec = ReceiveMessage()) != null)
                    if (rec.Length == 1)
                        if (rec[0] == 0x03)
                            ret = true;

                return ret;
            }
        }

        #region Async card loading

        /// <summary>
        /// Wait for thread event.
        /// </summary>
        /// <param name="timeout">Timeout in ms</param>

        private void card_wait(int timeout)
        {
            // CardThread is read once, so a concurrent Disconnect nulling it between the check and
            // the lock cannot break the lock. The wait ends at the timeout, or early when
            // Disconnect pulses the same object.
            var t = CardThread;
            if (t != null)
                lock (t)
                    Monitor.Wait(t, timeout);
        }

        /// <summary>
        /// Start new thread wich monitors if any card is inserted into reader.
        /// Optimized for low communication speed devices.
        /// </summary>
        /// <param name="card_callback">Call back function to invoke card is present</param>

        public void StartCardLoading(CardAsyncCallback card_callback)
        {
            // The loop runs until Disconnect clears CardThread. The callback is invoked on this
            // worker thread, not on the UI thread.
            Thread t = new Thread(delegate()
            {
                int attempts = 0;
                while (CardThread != null)
                {
                    CardInfo card = null;

                    try
                    {
                        if ((this.CommInterface.IsConnected) && (this.IsConnected))
                            card = GetLastCard();
                    }
                    catch (Exception)
                    { }

                    // After a card is reported, the miss counter resets and the poll waits 500 ms.
                    if (card != null)
                    {
                        card_callback(card, this);
                        attempts = 0;
                        card_wait(500);
                        continue;
                    }
                    else
                    {
                        // While connected, up to five misses in a row are retried silently every
                        // 300 ms. After that, each miss, and any miss while disconnected, calls
                        // the callback with null and then waits 1 s. Because attempts is not reset
                        // on that path, the sixth and every later consecutive miss each report
                        // null about once a second.
                        if ((attempts < 5) && (this.IsConnected))
                        {
                            attempts++;
                            card_wait(300);
                            continue;
                        }
                        else
                        {
                            card_callback(card, this);
                            card_wait(1000);
                        }
                    }
                }
            });
            // CardThread is set before Start, so the loop condition sees it as non-null on its
            // first check.
            CardThread = t;
            t.Start();
        }

        #endregion

        /// <summary>
        /// Disconnect from the reader.
        /// </summary>

        public void Disconnect()
        {
            // Clearing CardThread before pulsing means the woken thread sees null and leaves its
            // loop. Join waits at most 2 s, and the link is disconnected either way.
            var t = CardThread;
            if (t != null)
            {
                CardThread = null;
                lock (t)
                {
                    Monitor.Pulse(t);
                }
                t.Join(2000);
            }
            CommInterface.Disconnect();
        }

        /// <summary>
        /// Download all cards from the reader with dialog.
        /// </summary>
        /// <param name="owner">Parent window</param>
        /// <returns>Downloaded card list</returns>

        public CardList DownloadCards(Window owner)
        {
            // Returns null at once when the link is down.
            if (!this.IsConnected)
                return null;

            var w = new WaitDialog(owner);
            w.DialogMessage = App.LStr("Čtení seznamu karet ze čtečky");
            w.DialogCaption = WpfLib.Lib.AppTitle();

            Task<CardList> task = new Task<CardList>(delegate()
            {
                try
                {
                    CardList list = new CardList();
                    for (int i = CardList.FIRST_CARD_INDEX; i <= CardList.LAST_CARD_INDEX; i++)
                    {
                        // Progress and abort are checked before each slot. An abort, or any slot
                        // that returns no card, drops everything read so far and yields null.
                        w.SetProgress(CardList.FIRST_CARD_INDEX, CardList.LAST_CARD_INDEX, i, false);
                        if (w.Aborting)
                            return null;
                        var card = this.GetCard(i);
                        if (card == null)
                            return null;
                        list.Add(card);
                    }

                    // The raw 200 slots are reduced to unique used cards and numbered from 1.
                    return (list != null) ? 
                        list.RemoveDuplicates().SetRecordIds() :
                        null;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // The finally block closes the dialog on every path, including exceptions, so
                    // ShowDialog below always returns.
                    w.Abort();
                }
            });

            task.Start();
            w.ShowDialog();
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// Upload list of cards to the reader with dialog.
        /// </summary>
        /// <param name="owner">Parent window</param>
        /// <param name="cards">Cards to upload</param>
        /// <returns>True for success</returns>

        public bool UploadCards(Window owner, CardList cards)
        {
            var w = new WaitDialog(owner);
            w.DialogMessage = App.LStr("Ukládání karet do čtečky");
            w.DialogCaption = WpfLib.Lib.AppTitle();

            Task<bool> task = new Task<bool>(delegate()
            {
                try
                {
                    // Slots past the end of the list are written with a blank card, so all 200
                    // slots are overwritten. For example, with 3 cards, slots 4 to 200 get the
                    // blank card. Cards beyond the 200th are not sent.
                    CardInfo zero = new CardInfo();
                    for (int i = CardList.FIRST_CARD_INDEX; i <= CardList.LAST_CARD_INDEX; i++)
                    {
                        w.SetProgress(CardList.FIRST_CARD_INDEX, CardList.LAST_CARD_INDEX, i, false);
                        if (w.Aborting)
                            return false;

                        CardInfo card = (i <= cards.Count) ? cards[i - 1] : zero;

                        if (!SetCard(i, card))
                            return false;
                    }

                    // The commit command is sent only after every slot was accepted; any failed
                    // slot returns false before it is reached.
                    if (!WriteCards())
                        return false;

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    w.Abort();
                }
            });

            task.Start();
            w.ShowDialog();
            task.Wait();

            return task.Result;
        }
    }
}
