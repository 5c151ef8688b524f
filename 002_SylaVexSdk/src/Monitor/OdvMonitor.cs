using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.ComponentModel;

using SylaVex.Sdk.Pxml;
using SylaVex.Sdk.Comm;
using SylaVex.Sdk.Reports;

namespace SylaVex.Sdk.Monitor
{
  /// <summary>
  /// Watches unsolicited ODV messages from one printer connection and hands each parsed report to
  /// OdvReportCallback on the synchronization context captured at construction.
  /// </summary>
  public class OdvMonitor : IDisposable
  {
    const int _noXmlId = -1;
    int _myXmlId = _noXmlId;
    bool _xmlMsgListening = false;
    bool _printerJobReporting = false; //not currently used
    bool _odvReportListening = false;

    TcpConnection _PtrComm = null;
    PxmlComm _PxmlComm = null;
    bool _sdkManagedComm = false;
    String _managedDescriptor = "";

    const int MAX_MSGS_FROM_PTR = 100;
    Channel<String> _xmlMsgsFromPtr = null;
    CancellationTokenSource _listenerCTS = null;

    /// <summary>
    /// Only the latest two messages are kept in the filtered queue; the third enqueue drops the
    /// oldest.
    /// </summary>
    const int MAX_ODV_MSGS = 2; //verification report + quality report
    ConcurrentQueue<String> _xmlFilteredMsgs = null;

    private event EventHandler<OdvReport> SyncCallbackForOdvReport;
    public OdvReportNotice OdvReportCallback { get; set; }

    private readonly SynchronizationContext SyncContext;


    public delegate void OdvReportNotice(OdvReport odvReport);

    private void triggerCallbackForOdvReport(OdvReport report)
    {
      SyncCallbackForOdvReport?.Invoke(this, report);
    }



    /// <summary>
    /// The setter always sends enable="true", even when false is assigned; turning it off only
    /// stops the local listener.
    /// </summary>
    public Boolean OdvReportListening
    {
      get
      {
        return _odvReportListening;
      }
      set
      {
        _odvReportListening = value;
        var enableValue = "true";//apparently with PXML it's a string, not a 'boolean'...
        var statusOdvEnableRequest = PxmlStringBuilder.AddRootMsgFrame(_myXmlId, "", "<status><select type=\"job\" enable=\"" + enableValue + "\"/></status>") + "\r\n";
        // Blocks the caller for up to 3000 ms waiting for the printer to answer.
        var statusOdvEnableResponse = _PxmlComm.SendAndWaitForResponse(statusOdvEnableRequest, 3000);
        _odvReportListening = value; //we only set it after the above sucessfully returns so we don't allow print/transmit while turning off it's reporting messages
        MsgListenerCtrlRefresh();

        Debug.WriteLine(" Response to odv job reporting '" + enableValue + "':\r\n '" + statusOdvEnableResponse + "'");
      }
    }


    ///<summary>
    /// Triggers the Pxml Listener to run if any of the onboard Pxml managed clients are enabled, or stop if they are all idle.
    ///</summary>

    private void MsgListenerCtrlRefresh()
    {
      Boolean anyListeningFlag = (_printerJobReporting || _odvReportListening);

      if (anyListeningFlag != _xmlMsgListening)
      {
        _xmlMsgListening = anyListeningFlag;

        if (_xmlMsgListening)
        {
          Debug.WriteLine(" ODV Report Listener Enabled");
          _listenerCTS = new CancellationTokenSource();
          var listenerCTS = _listenerCTS;
          var cancelToken = _listenerCTS.Token;
          // The channel is requested before the task starts, so a refresh that disables listening
          // right after enabling it finds it to disconnect; each task reads only its own channel.
          var xmlMsgsFromPtr = _xmlMsgsFromPtr = _PxmlComm.ListenerChannelGetNew(MAX_MSGS_FROM_PTR, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

          Task listenerTask = Task.Run(async () =>
          {
            Debug.WriteLine(" ==>ODV Report Listener Entry");
            _xmlFilteredMsgs = new ConcurrentQueue<String>();
            // The loop ends when listening is switched off, the channel is completed by the
            // disconnect, or the token is cancelled; cancellation surfaces as an exception from
            // WaitToReadAsync, so the cleanup below runs only on the other exits.
            while (_xmlMsgListening && await xmlMsgsFromPtr.Reader.WaitToReadAsync(cancelToken))
            {
              var xmlMsg = await xmlMsgsFromPtr.Reader.ReadAsync();
              var msgSignature = PxmlStringTokenizer.GetMsgSignature(xmlMsg);
              switch (msgSignature)
              {
                case "status.job@type=\"ODV\"":
                  if (_odvReportListening)
                  {
                    var reportAsDict = PxmlParser_OdvReport(xmlMsg);
                    if (OdvReportCallback != null)
                    {
                      OdvReport odvReport = new OdvReport();
                      odvReport.RawReport = reportAsDict;
                      // Posting to SyncContext runs the callback on the caller's thread, such as a
                      // UI thread, rather than on the thread pool listener.
                      SyncContext.Post(e => this.triggerCallbackForOdvReport(odvReport), null);
                    }
                  }
                  break;
              }
              _xmlFilteredMsgs.Enqueue(xmlMsg);
              String discardFromMsgs = null;
              if (_xmlFilteredMsgs.Count > MAX_ODV_MSGS)
                _xmlFilteredMsgs.TryDequeue(out discardFromMsgs);

              Debug.WriteLine(String.Format("   ODV Report Listener Received msg id: {0}", PxmlStringTokenizer.GetMsgId(xmlMsg)));
            }//processMessages
            Debug.WriteLine(" ==>ODV Report Listener Exit");
            // Whichever of this task and the disable takes the token source from the field disposes it.
            if (Interlocked.CompareExchange(ref _listenerCTS, null, listenerCTS) == listenerCTS)
            {
              listenerCTS.Dispose();
            }
          }, cancelToken);//listen until _xmlMsgListening==false
        }//if
        else //disconnect listener
        {
          // The token is cancelled after disconnecting the channel so a reader waiting in
          // WaitToReadAsync wakes up either way.
          if (_xmlMsgsFromPtr != null)
          {
            _PxmlComm.ListenerChannelDisconnectPermanently(_xmlMsgsFromPtr);
            var listenerCTS = Interlocked.Exchange(ref _listenerCTS, null);
            if (listenerCTS != null)
            {
              listenerCTS.Cancel();
              listenerCTS.Dispose();
            }
          }

          Debug.WriteLine(" ODV Report Listener Disabled");
        }
      }//if (anyListeningFlag != _xmlMsgListening)
    }

    private Boolean _disposed = false;

    internal OdvMonitor(TcpConnection connection)
    {
      _PtrComm = connection;
      _PxmlComm = new PxmlComm(_PtrComm);
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      // Captured on the constructing thread; with no context there, AsyncOperationManager supplies
      // a default one that posts to the thread pool.
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForOdvReport += CallbackForOdvReport;
    }

    internal OdvMonitor(PxmlComm xmlComm)
    {
      _PxmlComm = xmlComm;
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForOdvReport += CallbackForOdvReport;
    }

    /// <summary>
    /// The comm is taken from the shared PxmlCommController by descriptor and released again on
    /// Dispose, so the descriptor must stay the same for both calls.
    /// </summary>
    public OdvMonitor(String commDescriptor)
    {
      _sdkManagedComm = true;
      _managedDescriptor = commDescriptor;
      var PxmlController = PxmlCommController.Instance;
      _PxmlComm = PxmlController.CreatePxmlComm(commDescriptor);
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForOdvReport += CallbackForOdvReport;
    }

    /// <summary>
    /// Merges odvCodeDetail attributes and property elements into one dictionary; on a duplicate
    /// key the property value wins and the header value is only logged.
    /// </summary>
    private Dictionary<String, String> PxmlParser_OdvReport(String xmlReportFrame)
    {
      var headerAttributes = PxmlStringTokenizer.GetAttributes("odvCodeDetail", xmlReportFrame);
      var displayAttributes = PxmlStringTokenizer.GetKeyValuePairsFromElementList("property", xmlReportFrame);
      foreach (KeyValuePair<String, String> kvp in headerAttributes)
      {
        if (!displayAttributes.TryAdd(kvp.Key, kvp.Value))
          Debug.WriteLine("Failed to add header info to report: Key = {0}, Value = {1}", kvp.Key, kvp.Value);
      }

      var barcodeAttributes = PxmlStringTokenizer.GetAttributes("data", xmlReportFrame);
      // The barcode text is read from an element named after the data type, e.g. type="QR" reads
      // the text of <QR>; the type is also stored under "data@type".
      var barcodeData = PxmlStringTokenizer.GetElemText(barcodeAttributes["type"], xmlReportFrame);
      if (!displayAttributes.TryAdd("data@type", barcodeAttributes["type"]))
        Debug.WriteLine("Failed to add barcode data type info to report.");
      if (!displayAttributes.TryAdd(barcodeAttributes["type"], barcodeData))
        Debug.WriteLine("Failed to add barcode data to report.");
      return displayAttributes;
    }

    private void CallbackForOdvReport(object sender, OdvReport odvReport)
    {
      if (OdvReportCallback != null)
      {
        OdvReportCallback(odvReport);
      }
    }

    #region Disposal
    // deconstructors cannot have access modifiers or parameters.
    // called when the garbage collector release the object; may never be called otherwise.
    // use the Dispose() function to clean up the object.
    // This destructor calls the Dispose function with false to indicate that it was called by the GC not used by the user.
    ~OdvMonitor()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
    }

    // This Dispose function may be called by the user with 'true',
    // or by the destructor above with 'false'.
    // if the user calls the function, then it cleans up any managed resources.
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        Debug.WriteLine(string.Format(" ==> Disposing: {0} for {1}", disposing, this.GetType().Name));
        if (disposing)
        {
          // Dispose managed resources.
          Debug.WriteLine("~Finalizing object " + this.GetType().Name);
          _odvReportListening = false;
          MsgListenerCtrlRefresh();
          if (_sdkManagedComm)
          {
            var PxmlController = PxmlCommController.Instance;
            PxmlController.ReleasePxmlComm(_managedDescriptor);
          }
        }

        _disposed = true;
      }
    }
    #endregion
  }
}
