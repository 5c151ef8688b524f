using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using SylaVex.Sdk.Comm;
using System.Diagnostics;

namespace SylaVex.Sdk.Pxml
{
    /// <summary>
    /// Wraps one TcpConnection with a background loop that sends queued messages and splits
    /// incoming bytes into &lt;pxml&gt;...&lt;/pxml&gt; frames. Each frame goes to every
    /// all-messages listener, and then either to the solicited listener registered for its
    /// requestID or to all unsolicited listeners.
    /// </summary>
    public class PxmlComm : IDisposable
    {

        public enum ChannelType
        {
            SOLICITED_MSGS_ONLY,
            UNSOLICITED_MSGS_ONLY,
            ALL_MSGS
        }


        /// <summary>
        /// Marks "no id". GetMsgId returns it when a frame has no requestID, and the frame is then
        /// treated as unsolicited.
        /// </summary>
        public const int DONT_CARE_ID = -1;

        TcpConnection _pxmlComm;

        string _pxmlReceived = "";

        CancellationTokenSource _listenerCTS;
        Task? _asyncPxmlMsgTransceiverTask;

        Channel<string> _msgOut;

        Channel<string> _msgResponse;
        /// <summary>
        /// This field is static, so it is shared by every instance. Start resets it to 0, and while
        /// it stays 0 the frame splitter never writes to _msgResponse.
        /// </summary>
        static int _waitingOnResponse;

        SemaphoreSlim _semaphoreListeners = new SemaphoreSlim(1, 1);
        List<Channel<string>> _msgListeners_AllMsgs = new List<Channel<string>>();
        List<Channel<string>> _msgListeners_Unsolicited = new List<Channel<string>>();
        List<Channel<string>> _msgListeners_Solicited = new List<Channel<string>>();

        Dictionary<int, Channel<string>> _SolicitedListenerTable = new Dictionary<int, Channel<string>>();

        bool _sdkManagedComm = false;
        string _managedDescriptor = "";


        private bool _disposed = false;


        #region Lifetime
        public PxmlComm(TcpConnection commToPtr)
        {
            _pxmlComm = commToPtr;

            Start();
        }


        /// <summary>
        /// The bounded channel drops its oldest message when full, so a slow reader loses old
        /// frames instead of blocking the frame splitter. The result is never null in practice,
        /// because AddListenerChannel either returns true or throws.
        /// </summary>
        public Channel<string>? ListenerChannelGetNew(int capacity, ChannelType chnlType, int solicitedMsgId = DONT_CARE_ID)
        {
            Channel<string> chnl = Channel.CreateBounded<string>(new BoundedChannelOptions(
            capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest
            });

            // Add listener based on channel type and id type
            if (AddListenerChannel(chnl, chnlType, solicitedMsgId))
            {
                return chnl;
            }

            return null;
        }

        /// <summary>
        /// The channel's writer is completed after removal, so the channel cannot be reconnected
        /// afterwards. Readers can still drain what is buffered and then see the end of the
        /// channel.
        /// </summary>
        public void ListenerChannelDisconnectPermanently(Channel<string> chnlToRemove)
        {
            ListenerChannelDisconnect(chnlToRemove);

            _semaphoreListeners.Wait();
            try
            {

                // Even as an Unbalanced channel, the writer still holds onto messages until the reader reads it.
                // marking the channel as complete will flush any outstanding messages from the writer.
                chnlToRemove.Writer.Complete();
            }
            finally
            {
                _semaphoreListeners.Release();
            }
        }

        /// <summary>
        /// Does nothing for a channel that is not registered.
        /// </summary>
        public void ListenerChannelDisconnect(Channel<string> chnlToRemove)
        {
            List<Channel<string>> listWithChannel = ListWithChannel(chnlToRemove);

            int solicitedChannelKey = DONT_CARE_ID;

            if (listWithChannel == null)
            {
                // Did not find the channel in our list
            }
            else
            {
                if (_msgListeners_Solicited.Equals(listWithChannel))
                {
                    Debug.WriteLine("Removing Solicited Msg Chnl");
                    // Close and remove the reader
                    solicitedChannelKey = SolicitedChnlKey(chnlToRemove);
                }

                _semaphoreListeners.Wait();
                try
                {

                    // If this is a solicited msg, remove it from the solicted msg table.
                    if (DONT_CARE_ID != solicitedChannelKey)
                    {
                        Debug.WriteLine($"Removing Solicited Msg Chnl associated with key '{solicitedChannelKey}'");
                        _SolicitedListenerTable.Remove(solicitedChannelKey);
                    }

                    // Remove the reader from the list to be serviced when a msg arrives
                    listWithChannel.Remove(chnlToRemove);
                }
                finally
                {
                    _semaphoreListeners.Release();
                }
            }
        }

        /// <summary>
        /// Only a channel removed with ListenerChannelDisconnect can be passed here. A channel
        /// removed with ListenerChannelDisconnectPermanently has a completed writer and never
        /// receives again.
        /// </summary>
        public void ListenerChannelReconnect(Channel<string> chnlToReconnect, ChannelType chnlType, int solicitedMsgId)
        {
            // NOTE that this channel must have been previously disconnected

            AddListenerChannel(chnlToReconnect, chnlType, solicitedMsgId);
        }

        /// <summary>
        /// The solicited checks run before the semaphore is taken. A negative id throws, and so
        /// does an id that already has a channel. Each id may hold only one solicited channel.
        /// </summary>
        private bool AddListenerChannel(Channel<string> chnlToAdd, ChannelType chnlType, int solicitedMsgId)
        {
            if (chnlType == ChannelType.SOLICITED_MSGS_ONLY)
            {
                if (solicitedMsgId < 0)
                {
                    throw new InvalidOperationException($"Invalid msg id '{solicitedMsgId}' for solicited msg channel.");
                }

                if (_SolicitedListenerTable.ContainsKey(solicitedMsgId))
                {
                    throw new InvalidOperationException($"Only one channel per id allowed. Channel already opened for msg id '{solicitedMsgId}'.");
                }
            }

            _semaphoreListeners.Wait();
            try
            {

                switch (chnlType)
                {
                    case ChannelType.SOLICITED_MSGS_ONLY:
                        _msgListeners_Solicited.Add(chnlToAdd);
                        _SolicitedListenerTable.Add(solicitedMsgId, chnlToAdd);
                        break;

                    case ChannelType.UNSOLICITED_MSGS_ONLY:
                        _msgListeners_Unsolicited.Add(chnlToAdd);
                        break;

                    case ChannelType.ALL_MSGS:
                        _msgListeners_AllMsgs.Add(chnlToAdd);
                        break;
                }
            }
            finally
            {
                _semaphoreListeners.Release();
            }

            return true;
        }



        private int SolicitedChnlKey(Channel<string> chnlToLookFor)
        {
            foreach (var chnlMatch in _SolicitedListenerTable)
            {
                if (chnlMatch.Value.Equals(chnlToLookFor))
                {
                    return chnlMatch.Key;
                }
            }

            return DONT_CARE_ID;
        }

        private List<Channel<string>>? ListWithChannel(Channel<string> chnlToSearch)
        {
            List<Channel<string>>? chnlList = null;

            _semaphoreListeners.Wait();
            try
            {
                if (_msgListeners_Solicited.Contains(chnlToSearch))
                {
                    chnlList = _msgListeners_Solicited;
                }

                else if (_msgListeners_Unsolicited.Contains(chnlToSearch))
                {
                    chnlList = _msgListeners_Unsolicited;
                }

                else if (_msgListeners_AllMsgs.Contains(chnlToSearch))
                {
                    chnlList = _msgListeners_AllMsgs;
                }
            }
            finally
            {
                _semaphoreListeners.Release();
            }

            return chnlList;
        }

        /// <summary>
        /// _msgResponse is never created here, so it stays null. This only matters if
        /// _waitingOnResponse becomes nonzero.
        /// </summary>
        private void Start()
        {
            _msgOut = Channel.CreateUnbounded<string>();

            _waitingOnResponse = 0;

            // Create new token.
            _listenerCTS = new CancellationTokenSource();
            var ctsToken = _listenerCTS.Token;

            // Create an async transceiver. It runs continuously until this class is disposed of.
            _asyncPxmlMsgTransceiverTask = Task.Run(() =>
            {
                PxmlFrameSplitterAsync();
            }, ctsToken
            );
        }
        #endregion

        /// <summary>
        /// Each pass sends at most one queued message, or an empty frame when the queue is empty,
        /// and then waits up to 400 ms for incoming data. This means sending waits behind
        /// receiving. Errors are swallowed only after cancellation has been requested, and any
        /// other error ends the task.
        /// </summary>
        private void PxmlFrameSplitterAsync()
        {

            try
            {
                Debug.WriteLine(" --------->>>> NEW PxmlFrameSplitterAsync started <<<<<-----------");
                byte[] data = new byte[0];

                while (true) // DoTXRX loop, this loop terminates when the task is cancelled.
                {
                    if (_listenerCTS.IsCancellationRequested)
                    {
                        break;
                    }

                    byte[] msgOutBytes = data;

                    // Send a message, if one is ready.
                    if (_msgOut.Reader.Count > 0)
                    {
                        // msg out queue is not empty, 
                        string strMsgOut = "";
                        _msgOut.Reader.TryRead(out strMsgOut);

                        //give me a byte array representing the outgoing msg
                        msgOutBytes = System.Text.Encoding.ASCII.GetBytes(strMsgOut);
                    }

                    try
                    {
                        // Send this frame bytes out, and wait for an incoming msg frame.
                        SendAndWaitForMsgFrame(msgOutBytes, 400, 400);
                        // then go back through the infinite loop seeing of theres more data to send out.
                    }
                    catch (Exception ex)
                    {
                        if (_listenerCTS.IsCancellationRequested)
                        {
                            Debug.WriteLine($"Ignoring exceoption during task cancellation: {ex}");
                        }
                        else
                        {
                            throw;
                        }
                    }

                }

                Debug.WriteLine(" --------->>>> PxmlFrameSplitterAsync stopped <<<<<-----------");
            }
            finally
            {
                // The task owns the token source and disposes it when the loop exits. Dispose only
                // cancels the source, and the loop itself stops at its next check.
                _listenerCTS?.Dispose();
                _listenerCTS = null;
            }
        }

        public void Send(String pxmlMsgToSend)
        {
            // This request to write the PXML msg is kicked off in PxmlFrameSplitterAsync().
            _msgOut.Writer.TryWrite(pxmlMsgToSend);
        }

        /// <summary>
        /// A temporary all-messages listener is registered before the command is queued, so the
        /// reply cannot arrive before anyone is listening. The reply is matched by requestID. A
        /// message with no id waits for requestID 0. The result is an empty string on timeout.
        /// </summary>
        public string SendAndWaitForResponse(string pxmlstring, int respTimeoutMs)
        {

            string strResponsePxmlFrame = "";

            using (var cancellationSource = new CancellationTokenSource())
            {
                CancellationToken cancelToken = cancellationSource.Token;

                Channel<string> msgResponses = ListenerChannelGetNew(10, ChannelType.ALL_MSGS, DONT_CARE_ID);

                try
                {
                    Task msgWaiter;
                    _msgOut.Writer.TryWrite(pxmlstring);

                    int msgIdExpected = PxmlStringTokenizer.GetMsgIdExpectedOnResponse(pxmlstring);

                    // The timeout is clamped to at least 500 ms. For example, 100 becomes 500 and
                    // 2000 stays 2000.
                    Int32 msTimeout = respTimeoutMs < 500 ? 500 : respTimeoutMs;

                    msgWaiter = Task.Run(async () =>
                    {
                        Debug.WriteLine("  ==> PxmlComm.SendAndWaitForResponse Entry");
                        while (await msgResponses.Reader.WaitToReadAsync(cancelToken))
                        {
                            string msgFromQueue;
                            if (msgResponses.Reader.TryRead(out msgFromQueue))
                            {

                                if (msgIdExpected == PxmlStringTokenizer.GetMsgId(msgFromQueue))
                                {
                                    strResponsePxmlFrame = msgFromQueue;
                                    return;
                                }

                            }
                        }

                        Debug.WriteLine("  ==> PxmlComm.SendAndWaitForResponse EXIT");
                    }, cancelToken);


                    cancellationSource.CancelAfter(msTimeout);

                    if (Task.WaitAny(new[] { msgWaiter }, msTimeout) < 0)
                    {
                        Debug.WriteLine("   > PxmlComm.SendAndWaitForResponse did not complete on time");
                    }
                }
                finally
                {
                    // The listener is always removed and completed, including on timeout, so the
                    // frame splitter does not keep writing into it.
                    ListenerChannelDisconnectPermanently(msgResponses);
                }
            }


            return strResponsePxmlFrame;
        }


        // The one frame splitter - must respond fast enough to see PXML end tags
        private void SendAndWaitForMsgFrame(byte[] outmsg, int responseStartTimeout, int responseEndTimeout)
        {
            // Called only from the transceiver task. _pxmlReceived holds any partial frame left
            // over between calls, so no other thread may touch it.
            if (_pxmlComm.Connected)
            {
                // Send the PXML msg out then wait for a response.
                // The response is waited for until it comes in or the 'endMsgFrame' is seen.
                byte[] inmsg = _pxmlComm.WriteAndWaitForResponse(outmsg, responseStartTimeout, responseEndTimeout, "</pxml>");

                if (inmsg.Length != 0)
                {
                    // Note that we potentially received another full PXML msg or part of another PXML msg.
                    String rcvd = Encoding.ASCII.GetString(inmsg);

                    if (rcvd.Length > 0)
                    {
                        // Add whats read to the un-frame-parsed msg rx queue
                        _pxmlReceived += rcvd;

                        while (true)
                        {
                            // Each pass of this loop takes out one complete frame. Text after the
                            // last </pxml> stays buffered until more data arrives.
                            int endMarker = _pxmlReceived.IndexOf("</pxml>");

                            if (endMarker < 0)
                            {
                                // no end tag found, go back and wait for more data.
                                // note that there may be great for than one msg.
                                break;
                            }


                            //Find the last PXML START tag found prior to the end tag we found
                            int startMarker = _pxmlReceived.IndexOf("<pxml"); // should start with the 1st PXML msg start

                            // Find the last occurence of the start tag since its possible the pxml msg begins with new PXML tags that must be ignored.
                            // Use the "start tag nearest the end tag as the start tag to return to the msg event handler."
                            int lastStartTagFound = _pxmlReceived.LastIndexOf("<pxml", endMarker);
                            if (lastStartTagFound >= 0)
                            {
                                startMarker = lastStartTagFound;
                            }

                            if (startMarker < 0 || startMarker > endMarker)
                            {
                                // No start tag comes before this end tag, as when the start of a frame was missed,
                                // so the text up to it is dropped.
                                _pxmlReceived = _pxmlReceived.Substring(endMarker + "</pxml>".Length);
                            }
                            else
                            {
                                int end = endMarker + "</pxml>".Length;

                                // Get the PXML frame substring
                                string pxmlFrame = _pxmlReceived.Substring(startMarker, end - startMarker);

                                // Check All message channels.
                                if (_msgListeners_AllMsgs.Count > 0)
                                {
                                    _semaphoreListeners.Wait();
                                    try
                                    {
                                        foreach (Channel<string> chnlListener in _msgListeners_AllMsgs)
                                        {
                                            // It is assumed this list is pruned if a listener is taken offline.
                                            chnlListener.Writer.TryWrite(pxmlFrame);
                                        }
                                    }
                                    finally
                                    {
                                        _semaphoreListeners.Release();
                                    }
                                }

                                // Check Solicited Message Channels
                                int msgIdRcvd = PxmlStringTokenizer.GetMsgId(pxmlFrame);


                                if (msgIdRcvd >= 0)
                                {
                                    if (_msgListeners_Solicited.Count > 0)
                                    {
                                        Debug.WriteLine("PXML-Writing Solicted Msgs");

                                        _semaphoreListeners.Wait();
                                        try
                                        {
                                            Channel<string> chnlListener;
                                            if (_SolicitedListenerTable.TryGetValue(msgIdRcvd, out chnlListener))
                                            {
                                                // It is assumed this list is pruned if a listener is taken offline.
                                                chnlListener.Writer.TryWrite(pxmlFrame);
                                            }
                                        }
                                        finally
                                        {
                                            _semaphoreListeners.Release();
                                        }
                                    }
                                }

                                // Check Un-Solicited Message Channels
                                else
                                {
                                    if (_msgListeners_Unsolicited.Count > 0)
                                    {
                                        Debug.WriteLine("PXML-Writing Unsolicted Msgs");

                                        _semaphoreListeners.Wait();
                                        try
                                        {
                                            foreach (Channel<string> chnlListener in _msgListeners_Unsolicited)
                                            {
                                                // It is assumed this list is pruned if a listener is taken offline.
                                                chnlListener.Writer.TryWrite(pxmlFrame);
                                            }
                                        }
                                        finally
                                        {
                                            _semaphoreListeners.Release();
                                        }
                                    }
                                }

                                // This runs only if _waitingOnResponse is nonzero, which never
                                // happens within this class.
                                if (_waitingOnResponse != 0)
                                {
                                    Debug.WriteLine($"PXML-PxmlFrameSplitterAsync: _msgResponse MsgId= {PxmlStringTokenizer.GetMsgId(pxmlFrame)}");
                                    _msgResponse.Writer.TryWrite(pxmlFrame);
                                }

                                Debug.WriteLine($"PXML-PxmlFrameSplitterAsync: Rx={_pxmlReceived.Length} startMarker={startMarker} endMarker ={endMarker} end={end}");

                                // update the received msgs removing processed msgs.
                                _pxmlReceived = _pxmlReceived.Substring(end);

                            }
                        }
                    }

                }
            }
            else
            {
                Debug.WriteLine("PXML-SendAndWaitForMsgFrame: Connection lost.");
            }
        }


        #region IDisposable

        // Finalizer, called on GC
        ~PxmlComm() // custom finalizer
        {
            // This GC collection means this object is probably stranded and should be cleaned up

            Debug.WriteLine(" --------->>>> DESTRUCTOR/FINALIZE: PxmlComm <<<<<-----------");
            Dispose(false);
        }

        //Full Dispose Pattern
        // Called by the actual client code
        public void Dispose()
        {
            Dispose(true);
        }

        // called by either Dispose() or finializer.
        protected virtual void Dispose(bool disposing)
        {
            // Disposing only requests cancellation. The TcpConnection is not closed here, because
            // the caller that passed it in still owns it.
            if (!_disposed)
            {
                Debug.WriteLine($" ==> Disposing: {disposing} for {GetType().Name}");

                if (disposing)
                {
                    // Stop the transceiver task.
                    _listenerCTS?.Cancel();
                }

                _disposed = true;
            }

        }
        #endregion
    }

}
