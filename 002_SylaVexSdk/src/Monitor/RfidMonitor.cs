using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Collections.Concurrent;

using SylaVex.Sdk.Pxml;
using SylaVex.Sdk.Comm;
using SylaVex.Sdk.Reports;

namespace SylaVex.Sdk.Monitor {
    public class RfidMonitor : IDisposable {
        public delegate void RfidReportNotice(RfidReport rfidReport);

        private int _myXmlId = -1;                             // unique msg id assigned to this object

        private TcpConnection _PtrComm = null;                 // object used to handle comm connection to the PTR
        private PxmlComm _PxmlComm = null;                     // object used for pxml comm with PTR

        private const int MAX_MSGS_FROM_PTR = 100;             // a channel object places a limit on msgs enqueued awaiting ProcessingMsgFromPtr so we need room to handle bursts
        private Channel<string> _xmlMsgsFromPtr = null;        // channel of xml msgs from the PTR that resulted from us setting "job reporting"
        private CancellationTokenSource _listenerCTS = null;   // cancellation token to unblock xmlListener
        private bool _xmlMsgListening = false;                 // flag to indicate if the printer created a listening xml channel
        private const int MAX_MSGS = 2;                        // limit our linked list of xml msgs that were filtered our and awaiting processing
        private ConcurrentQueue<string> _xmlFilteredMsgs = null;// list of xml msgs from the PTR that were intended for us

        private bool _printerJobReporting = false;    // flag to indicate if the printer is currently configured to provide "job reports"

        public RfidReportNotice RfidReportCallback  { get; set; } = null;
        private bool _rfidReportListening = false;    // flag to indicate if the printer is currently configured to provide "rfid "
        public bool RfidReportListening {
            get {
                return _rfidReportListening;
            }
            set {
                _rfidReportListening = value;
                // The request always sends enable="true", whatever value is set. Setting false
                // only stops the local listener, and the printer is still asked to report.
                string enableStr = "true";

                // set the status element w/ the select job element to enable job reporting
                string setStatusFrame = PxmlStringBuilder.AddRootMsgFrame(_myXmlId, "", 
                                        "<status><select type=\"job\" enable=\"" + enableStr + "\" version=\"" + ((_rfidReportSelectVersion_1) ? "1" : "2") + "\"/></status>") + "\r\n";

                // though we requested ack, we don't get one right away. We wait until the printer has explictly completed its report
                // (i.e. sent a message indicating it has completed)
                string respFrameStr = _PxmlComm.SendAndWaitForResponse(setStatusFrame, 3000);

                _rfidReportListening = value;
                // The flag is updated before the listener is refreshed, because the refresh reads
                // it to decide whether to start or stop.
                MsgListenerCtrlRefresh();

                Debug.WriteLine(" Response to rfid job reporting '" + enableStr + "':\r\n '" + respFrameStr + "'");
            }
        }

        // Launch background task to listen for msgs from printer that it was previously configured to send us (e.g. printer job reporting or rfid report)
        // Since we'll make use of the Pxml Api Library but it currently does not have the explicit API for it, we make use of the internal meachnism (_PxmlComm._xmlMsgListener)
        private void MsgListenerCtrlRefresh() {
            // Listening stays on while either job reporting or RFID reporting is wanted.
            // _printerJobReporting is never set in this class, so here only _rfidReportListening
            // decides.
            Boolean newXmlMsgListeningState = (_printerJobReporting || _rfidReportListening);


            // A listener is started or stopped only when the combined state changes, so repeated
            // sets with the same value do not start a second task.
            if (newXmlMsgListeningState != _xmlMsgListening) {
                _xmlMsgListening = newXmlMsgListeningState;

                if (_xmlMsgListening) {
                    Debug.WriteLine(" RFID Report Listener Enabled");
                    _listenerCTS = new CancellationTokenSource();
                    CancellationTokenSource listenerCTS = _listenerCTS;
                    CancellationToken cancelToken = _listenerCTS.Token;

                    // The channel is created before the task starts, so a disable straight away
                    // finds it to disconnect; each task reads only its own channel.
                    Channel<string> xmlMsgsFromPtr = _xmlMsgsFromPtr = _PxmlComm.ListenerChannelGetNew(MAX_MSGS_FROM_PTR, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

                    Task.Run(async () => {
                        Debug.WriteLine(" ==>RFID Report Listener Entry");

                        _xmlFilteredMsgs = new ConcurrentQueue<string>();
                        
                        // The loop ends either when listening is switched off and the next message
                        // arrives, or when the token is cancelled. Cancellation makes
                        // WaitToReadAsync throw OperationCanceledException, so in that case the
                        // cleanup below is skipped.
                        while (_xmlMsgListening && (await xmlMsgsFromPtr.Reader.WaitToReadAsync(cancelToken))) {
                            string xmlMsg = await xmlMsgsFromPtr.Reader.ReadAsync();
                            string msgSignature = PxmlStringTokenizer.GetMsgSignature(xmlMsg);

                            switch(msgSignature) {
                                // rfid reports get processed and converted to an application friendly form
                                // (e.g. as a dictionary of key-value pairs or a collecion of rfid tags)
                                case "status.job@type=\"rfid\"":
                                    if (_rfidReportListening) {
                                        Dictionary<string, string> report = PxmlParser_RfidReport(xmlMsg);

                                        // We deal w/ the PTR RfidReport having 2 forms:
                                        // version 1
                                        // version 2 - in this version there is a concept of a "chain", where a report is comprised for multiple consecutive messages. Must be "stitched" together 
                                        if (partialReport != null) {
                                            // Only version-2 reports whose chain is not "single"
                                            // are joined to the held partial report. Any other
                                            // report leaves partialReport untouched and is then
                                            // judged on its own by IsReportComplete.
                                            if (IsReportPartOfChain(report)) {
                                                // partialReport takes the new chain value and gets
                                                // the new "data" appended. Every other key of the
                                                // later part is dropped, so the finished report
                                                // keeps the header values of the first part.
                                                ConcatenateReports(ref partialReport, ref report);
                                                report = partialReport;
                                            }
                                        }
                                        // A version-1 report (any version value other than "2") is
                                        // complete on its own; a version-2 report is complete only
                                        // when its chain is "single" or "last". A report with no
                                        // version key is never complete, so it is held in
                                        // partialReport and, having no chain, is never joined to
                                        // later parts.
                                        if(IsReportComplete(report)) {
                                            RfidReport rfidReport = new RfidReport();
                                            rfidReport.RawReport = report;
                                            partialReport = null;

                                            if (RfidReportCallback != null) {
                                                // The report is posted to the context captured at
                                                // construction, so the application callback runs on
                                                // the creating thread rather than on this pool
                                                // thread. Without a UI context the default context
                                                // posts to the thread pool.
                                                SyncContext.Post(e => triggerCallbackForRfidReport(rfidReport), null);

                                            }
                                        } else {
                                            partialReport = report;
                                        }
                                    }
                                    break;

                                case "status.job@type=\"label\"":
                                    break;

                                // all others that are not understood by this monitor would be queued and perhaps processed by another monitor
                                default:
                                    break;
                            }
                            
                            
                            // enqueue for possible processing by another monitor/listener
                            _xmlFilteredMsgs.Enqueue(xmlMsg);
                            // Only the newest MAX_MSGS (2) messages are kept. Each message first
                            // makes the count 3 here, and one old message is then dropped.
                            if(_xmlFilteredMsgs.Count > MAX_MSGS) {
                                _xmlFilteredMsgs.TryDequeue(out msgSignature); // dequeue old message
                            }


                            Debug.WriteLine(string.Format("   RFID Report Listener Received msg id: {0}", PxmlStringTokenizer.GetMsgId(xmlMsg)));
                        }


                        Debug.WriteLine(" ==>RFID Report Listener Exit");

                        // needed cleanup done; whichever of this task and the disable takes the token
                        // source from the field disposes it
                        if (Interlocked.CompareExchange(ref _listenerCTS, null, listenerCTS) == listenerCTS) {
                            listenerCTS.Dispose();
                        }
                    }, cancelToken);
                }
                else {
                    // Disconnecting the channel lets WaitToReadAsync finish, and cancelling
                    // releases a wait that is still pending. Either one stops the listener task.
                    if (_xmlMsgsFromPtr != null) {
                        _PxmlComm.ListenerChannelDisconnectPermanently(_xmlMsgsFromPtr);

                        CancellationTokenSource listenerCTS = Interlocked.Exchange(ref _listenerCTS, null);
                        if (listenerCTS != null) {
                            listenerCTS.Cancel();
                            listenerCTS.Dispose();
                        }
                    }
                    Debug.WriteLine(" RFID Report Listener Disabled");

                }
            }
        }
        
        private bool _rfidReportSelectVersion_1 = false;
        

        private Dictionary<string, string> partialReport = null;
        private Dictionary<string, string> PxmlParser_RfidReport(string xmlReportFrame) {
			Dictionary<string, string> attrib = PxmlStringTokenizer.GetAttributes("rfidTagDetail", xmlReportFrame);
			Dictionary<string, string> keyvalue = PxmlStringTokenizer.GetKeyValuePairsFromElementList("property", xmlReportFrame);

            // combine header info w/ report
			foreach (KeyValuePair<string, string> pair in attrib) {
				// Property keys from the element list take priority. A header attribute with the
				// same key is skipped and only logged.
				if (!keyvalue.TryAdd(pair.Key, pair.Value)) {
					Debug.WriteLine("Failed to add header info to report: Key = {0}, Value = {1}", pair.Key, pair.Value);
				}
			}

			return keyvalue;
		}

        // Report is considered complete if A) version 1 OR B) version 2 and chain is either 'single' or 'last"
        private bool IsReportComplete(Dictionary<string, string> rptToCheck) {
            if (rptToCheck.TryGetValue("version", out string versionValue)) {
                // string.Compare is culture-sensitive and case-sensitive here, so only the exact
                // text "2" marks version 2.
                if (string.Compare(versionValue, "2") == 0) {
                    if (rptToCheck.TryGetValue("chain", out string chainValue)) {
                        if (string.Compare(chainValue, "last") == 0 || string.Compare(chainValue, "single") == 0)
                            return true;
                    }
                }
                else
                    return true;
            }
            return false;
        }

        // a report is partial if A) version 2 and "chain" value is NOT equal to 'single'
        private bool IsReportPartOfChain(Dictionary<string, string> rptToCheck) {
            if (rptToCheck.TryGetValue("version", out string versionValue)) {
                if (string.Compare(versionValue, "2") == 0) {
                    if (rptToCheck.TryGetValue("chain", out string chainValue)) {
                        // A version-2 report with no chain key is not treated as part of a chain.
                        if (string.Compare(chainValue, "single") != 0)
                            return true;
                    }
                }
                else
                    return false;
            }
            return false;
        }

        private void ConcatenateReports(ref Dictionary<string, string> partialRpt, ref Dictionary<string, string> newRptData) {
            if(partialRpt.ContainsKey("chain") && newRptData.ContainsKey("chain")) {
                // if there is only one chain there is nowhere to concatenate
                if (newRptData["chain"].Equals("single"))
                    return;     // there is nothing to concatenate

                // update chain value
                partialRpt["chain"] = newRptData["chain"];
                // concatenate rfid tags detail result
                if (partialRpt.ContainsKey("data") && newRptData.ContainsKey("data")) {
                    // Tag detail strings are joined with no separator, e.g. "AB" followed by "CD"
                    // gives "ABCD", so each part's data must already carry its own delimiters.
                    partialRpt["data"] = partialRpt["data"] + newRptData["data"];
                }
            }
        }

        internal RfidMonitor(TcpConnection connection) {
            _PtrComm = connection;
            _PxmlComm = new PxmlComm(_PtrComm);
            _myXmlId = PxmlStringBuilder.GetRandomObjectId();

            // This captures the constructing thread's context, so a monitor should be created on
            // the thread that is meant to receive callbacks.
            SyncContext = System.ComponentModel.AsyncOperationManager.SynchronizationContext;
            this.SyncCallbackForRfidReport += new EventHandler<RfidReport>(CallbackForRfidReport);

        }

        internal RfidMonitor(PxmlComm xmlComm) {
            _PxmlComm = xmlComm;
            _myXmlId = PxmlStringBuilder.GetRandomObjectId();

            SyncContext = System.ComponentModel.AsyncOperationManager.SynchronizationContext;
            this.SyncCallbackForRfidReport += new EventHandler<RfidReport>(CallbackForRfidReport);
        }

        public RfidMonitor(string commDescriptor) {
            // Only this constructor gets its connection from the shared controller, so only this
            // form releases it on dispose. Connections passed in to the other constructors are
            // left to their owners.
            _sdkManagedComm = true;
            _managedDescriptor = commDescriptor;

            PxmlCommController cont = PxmlCommController.Instance;
            _PxmlComm = cont.CreatePxmlComm(commDescriptor);
            _myXmlId = PxmlStringBuilder.GetRandomObjectId();

            SyncContext = System.ComponentModel.AsyncOperationManager.SynchronizationContext;
            this.SyncCallbackForRfidReport += new EventHandler<RfidReport>(CallbackForRfidReport);
        }


        private readonly SynchronizationContext SyncContext;

#region client notifications
        private event EventHandler<RfidReport> SyncCallbackForRfidReport;

        private void triggerCallbackForRfidReport(RfidReport report) {
            SyncCallbackForRfidReport?.Invoke(this, report);
        }


        private void CallbackForRfidReport(Object sender, RfidReport reporDict) {
            if (RfidReportCallback != null)
                RfidReportCallback(reporDict);
        }
        #endregion

#region IDisposablePattern
        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                System.Diagnostics.Debug.WriteLine(string.Format(" ==> Disposing: {0} for {1}", disposing, GetType().Name));

                // The shared connection is released only on an explicit Dispose, never from the
                // finalizer, because the controller is another managed object.
                if (disposing) {
                    Debug.WriteLine("~Finalizing object " + GetType().Name);
                    _rfidReportListening = false;
                    MsgListenerCtrlRefresh();

                    if (_sdkManagedComm) {
                        PxmlCommController cont = PxmlCommController.Instance;
                        cont.ReleasePxmlComm(_managedDescriptor);
                    }
                }
                // Setting this flag makes repeated Dispose calls do nothing.
                _disposed = true;
            }
        }

        ~RfidMonitor() {
            // Do not re-create Dispose clean-up code here. Calling Dispose(false) is optimal in terms of readability and maintainability.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose() {
            // Do not change this code. Put clean-up code in Dispose(bool) above.
            Dispose(true);
        }
#endregion

        // members to manage IDispose pattern
        private bool _disposed = false;

        private bool _sdkManagedComm = false;
        private string _managedDescriptor = "";
    }
}
