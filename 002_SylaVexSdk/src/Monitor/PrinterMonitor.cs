/*
 * Watches a printer over a PXML connection and reports engine state, front-panel text and fault
 * alerts to caller-supplied delegates. It also answers one-off queries for printer info, engine
 * state and fault status. Each of the three Listening properties sends the printer a status select
 * request and then calls MsgListenerCtrlRefresh. That method starts one background listener task
 * when the first kind is turned on and disconnects it when the last is turned off. The task reads
 * unsolicited messages from its own channel, sorts them by signature and posts each callback onto
 * the SynchronizationContext captured at construction. Dispose stops the listener and, for a
 * connection obtained by descriptor, hands it back to PxmlCommController.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
  public class PrinterMonitor : IDisposable
  {
    const int _noXmlId = -1;
    /// <summary>
    /// Object id put in the frame of every select request; the one-off Get queries use a fresh
    /// random id instead.
    /// </summary>
    int _myXmlId = _noXmlId;
    /// <summary>
    /// Records whether a listener task was started; MsgListenerCtrlRefresh compares it against the
    /// three flags, so a task is started or stopped only when that combined value changes.
    /// </summary>
    bool _ptrMsgListening = false;

    TcpConnection _PtrComm = null;
    PxmlComm _PxmlComm = null;
    /// <summary>
    /// Set only by the descriptor constructor; Dispose then returns the connection to
    /// PxmlCommController under _managedDescriptor.
    /// </summary>
    bool _sdkManagedComm = false;
    String _managedDescriptor = "";

    /// <summary>
    /// Capacity passed to ListenerChannelGetNew for each listener's channel.
    /// </summary>
    const int MAX_MSGS_FROM_PTR = 100;
    Channel<String> _xmlMsgsFromPtr = null;
    CancellationTokenSource _listenerCTS = null;

    const int MAX_ODV_MSGS = 2; //verification report + quality report
    /// <summary>
    /// Holds the newest messages the listener has seen, trimmed to MAX_ODV_MSGS after each enqueue;
    /// the task replaces it with a new queue each time it starts.
    /// </summary>
    ConcurrentQueue<String> _xmlFilteredMsgs = null;

    String engineState = "";
    /// <summary>
    /// Row 1 and row 2 of the front-panel text; each display callback gets a copy.
    /// </summary>
    String[] displayText = new String[] {"",""};
    /// <summary>
    /// Index 0 holds the raw alert code and index 1 its description from alertLUT; each alert
    /// callback gets a copy.
    /// </summary>
    String[] alertText = new String[] { "", "" };

    /// <summary>
    /// Each private event is subscribed in every constructor to the matching CallbackFor method,
    /// which forwards to the public delegate; the listener raises it only through SyncContext.Post.
    /// </summary>
    private event EventHandler<String> SyncCallbackForEngineStatus;
    public EngineStatusNotice EngineStatusCallback { get; set; }

    private event EventHandler<String[]> SyncCallbackForDisplayStatus;
    public DisplayStatusNotice DisplayStatusCallback { get; set; }

    private event EventHandler<String[]> SyncCallbackForAlertStatus;
    public AlertStatusNotice AlertStatusCallback { get; set; }

    /// <summary>
    /// Taken from AsyncOperationManager at construction, so callbacks run on the constructing
    /// thread's context, or on the thread pool when that thread had none.
    /// </summary>
    private readonly SynchronizationContext SyncContext;

    public delegate void EngineStatusNotice(String engineState);
    public delegate void DisplayStatusNotice(String[] displayLines);
    public delegate void AlertStatusNotice(String[] alert);

    private void triggerCallbackForEngineStatus(String engineState)
    {
      SyncCallbackForEngineStatus?.Invoke(this, engineState);
    }

    private void triggerCallbackForDisplayStatus(String[] newDisplayText)
    {
      SyncCallbackForDisplayStatus?.Invoke(this, newDisplayText);
    }

    private void triggerCallbackForAlertStatus(String[] alert)
    {
      SyncCallbackForAlertStatus?.Invoke(this, alert);
    }

    Boolean _engineStatusListening;
    public Boolean EngineStatusListening
    {
      get
      {
        return _engineStatusListening;
      }
      set
      {
        // Sends a select request turning engine reports on or off, waits with a timeout argument
        // of 3000, and only logs the response rather than checking it; turning off the last of the
        // three flags then stops the task through the refresh.
        var enableValue = (value ? "true" : "false");//apparently with PXML it's a string, not a 'boolean'...
        var statusEngineEnableRequest = PxmlStringBuilder.AddRootMsgFrame(_myXmlId, "", "<status><select type=\"engine\" enable=\"" + enableValue + "\"/></status>") + "\r\n";
        var statusEngineEnableResponse = _PxmlComm.SendAndWaitForResponse(statusEngineEnableRequest, 3000);
        _engineStatusListening = value; //we only set it after the above sucessfully returns so we don't allow print/transmit while turning off it's reporting messages
        MsgListenerCtrlRefresh();

        Debug.WriteLine(" Response to engine status reporting '" + enableValue + "':\r\n '" + statusEngineEnableResponse + "'");
      }
    }

    Boolean _displayStatusListening;
    public Boolean DisplayStatusListening
    {
      get
      {
        return _displayStatusListening;
      }
      set
      {
        var enableValue = (value ? "true" : "false");//apparently with PXML it's a string, not a 'boolean'...
        // Same sequence as EngineStatusListening, with select type display.
        var statusDisplayEnableRequest = PxmlStringBuilder.AddRootMsgFrame(_myXmlId, "", "<status><select type=\"display\" enable=\"" + enableValue + "\"/></status>") + "\r\n";
        var statusDisplayEnableResponse = _PxmlComm.SendAndWaitForResponse(statusDisplayEnableRequest, 3000);
        _displayStatusListening = value; //we only set it after the above sucessfully returns so we don't allow print/transmit while turning off it's reporting messages
        MsgListenerCtrlRefresh();

        Debug.WriteLine(" Response to display status reporting '" + enableValue + "':\r\n '" + statusDisplayEnableResponse + "'");
      }
    }

    Boolean _alertStatusListening;
    public Boolean AlertStatusListening
    {
      get
      {
        return _alertStatusListening;
      }
      set
      {
        var enableValue = (value ? "true" : "false");//apparently with PXML it's a string, not a 'boolean'...
        // Same sequence as EngineStatusListening, with select type fault; alerts then arrive as
        // status.fault messages.
        var statusAlertEnableRequest = PxmlStringBuilder.AddRootMsgFrame(_myXmlId, "", "<status><select type=\"fault\" enable=\"" + enableValue + "\"/></status>") + "\r\n";
        var statusAlertEnableResponse = _PxmlComm.SendAndWaitForResponse(statusAlertEnableRequest, 3000);
        _alertStatusListening = value; //we only set it after the above sucessfully returns so we don't allow print/transmit while turning off it's reporting messages
        MsgListenerCtrlRefresh();

        Debug.WriteLine(" Response to alert status reporting '" + enableValue + "':\r\n '" + statusAlertEnableResponse + "'");
      }
    }


    ///<summary>
    /// Triggers the Pxml Listener to run if any of the onboard Pxml managed clients are enabled, or stop if they are all idle.
    ///</summary>

    private void MsgListenerCtrlRefresh()
    {
      // Example: with engine on and display and alert off this is true; turning engine off makes
      // it false and, since _ptrMsgListening is still true, the listener is disconnected.
      Boolean anyListeningFlag = ((_engineStatusListening || _displayStatusListening) || _alertStatusListening);

      if (anyListeningFlag != _ptrMsgListening)
      {
        _ptrMsgListening = anyListeningFlag;

        if (_ptrMsgListening)
        {
          Debug.WriteLine(" Printer Monitor Listener Enabled");
          // A new token source per start; its token goes both to Task.Run and to WaitToReadAsync.
          _listenerCTS = new CancellationTokenSource();
          var listenerCTS = _listenerCTS;
          var cancelToken = _listenerCTS.Token;
          // The channel is made before the task starts, so a disable that follows at once finds it;
          // each task reads only its own channel and token source.
          var xmlMsgsFromPtr = _xmlMsgsFromPtr = _PxmlComm.ListenerChannelGetNew(MAX_MSGS_FROM_PTR, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

          Task listenerTask = Task.Run(async () =>
          {
            Debug.WriteLine(" ==>Printer Monitor Listener Entry");
            _xmlFilteredMsgs = new ConcurrentQueue<String>();
            // The flag is checked before each wait, so clearing it ends the loop at the next pass
            // even if the channel and token are untouched.
            while (_ptrMsgListening && await xmlMsgsFromPtr.Reader.WaitToReadAsync(cancelToken))
            {
              var xmlMsg = await xmlMsgsFromPtr.Reader.ReadAsync();
              var msgSignature = PxmlStringTokenizer.GetMsgSignature(xmlMsg);
              switch (msgSignature)
              {
                // Row 1 is only stored; the display callback fires on row 2 with both rows, so a
                // caller sees one update per pair and row 1 may come from an earlier message.
                case "status.display@row=\"1\"":
                  displayText[0] = PxmlStringTokenizer.GetAttribute("display", "text", xmlMsg);
                  break;
                case "status.display@row=\"2\"":
                  displayText[1] = PxmlStringTokenizer.GetAttribute("display", "text", xmlMsg);
                  if (DisplayStatusCallback != null)
                  {
                    // The copy keeps later listener writes to displayText from changing the array
                    // already handed to the posted callback.
                    String[] newDisplayText = (String[])displayText.Clone();
                    SyncContext.Post(e => this.triggerCallbackForDisplayStatus(newDisplayText), null);
                  }
                  break;
                default:
                  // Engine and fault checks are separate ifs, so a signature holding both texts
                  // fires both callbacks; splitting on '=' takes the piece after the first '=' and
                  // trims quotes, so state="X" yields X.
                  if (msgSignature.Contains("status.engine@state="))
                  {
                    String[] engineStateFromSig = msgSignature.Split('=');
                    String newEngineState = engineStateFromSig[1].Trim('\"');
                    if (EngineStatusCallback != null)
                    {
                      SyncContext.Post(e => this.triggerCallbackForEngineStatus(newEngineState), null);
                    }
                  }

                  // Example: status.fault@alert="2002" splits into status.fault@alert and "2002",
                  // trims to 2002, and alertLUT gives Paper Jam; an unknown code leaves
                  // alertText[1] null, since TryGetValue sets its out argument to default on a
                  // miss.
                  if (msgSignature.Contains("status.fault@alert="))
                  {
                    String[] engineAlertFromSig = msgSignature.Split('=');
                    String newAlert = engineAlertFromSig[1].Trim('\"');
                    alertText[0] = newAlert;
                    if (!alertLUT.TryGetValue(alertText[0], out alertText[1]))
                      Debug.WriteLine("Unsolicited alert: alertLUT dictionary does not contain entry for key " + alertText[0] + ".");
                    if (AlertStatusCallback != null)
                    {
                      String[] newAlertText = (String[])alertText.Clone();
                      SyncContext.Post(e => this.triggerCallbackForAlertStatus(newAlertText), null);
                    }
                  }
                  break;
              }//switch

              _xmlFilteredMsgs.Enqueue(xmlMsg);
              String discardFromMsgs = null;
              // Keeps only the two newest messages: with two queued, a third enqueue makes the
              // count 3 and the oldest is dropped.
              if (_xmlFilteredMsgs.Count > MAX_ODV_MSGS)
                _xmlFilteredMsgs.TryDequeue(out discardFromMsgs);        
     
              Debug.WriteLine(String.Format("   Printer Monitor Listener Received msg id: {0}", PxmlStringTokenizer.GetMsgId(xmlMsg)));
            }//processMessages
            Debug.WriteLine(" ==>Printer Monitor Listener Exit");
            // Whichever of this task and the disable takes the token source from the field disposes it.
            if (Interlocked.CompareExchange(ref _listenerCTS, null, listenerCTS) == listenerCTS)
            {
              listenerCTS.Dispose();
            }
          }, cancelToken);//listen until _ptrMsgListening==false
        }//if
        else //disconnect listener
        {
          // Null only before any listener was started; the disconnect and cancel act on the
          // fields, which hold the channel and token source of the most recent start.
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

          Debug.WriteLine(" Printer Monitor Listener Disabled");
        }
      }//if (anyListeningFlag != _ptrMsgListening)
    }

    /// <summary>
    /// Sends an info request for type printer and blocks with a timeout argument of 3000; the reply
    /// is parsed into the dictionary behind PrinterInfo's getters.
    /// </summary>
    public PrinterInfo GetPrinterInfo()
    {
      PrinterInfo printerInfo = new PrinterInfo();

      var statusPtrInfoRequest = PxmlStringBuilder.AddRootMsgFrame(PxmlStringBuilder.GetRandomId(), "", "<info><get type=\"printer\"/></info>") + "\r\n";
      var statusPtrInfoResponse = _PxmlComm.SendAndWaitForResponse(statusPtrInfoRequest, 3000);
      printerInfo.RawInfo = PxmlParser_PrinterInfo(statusPtrInfoResponse);
      Debug.WriteLine(" Response to printer info request: \r\n  '" + statusPtrInfoResponse + "'");
      return printerInfo;
    }

    private Dictionary<String, String> PxmlParser_PrinterInfo(String xmlReportFrame)
    {
      // Option pairs are added after property pairs, so on a duplicate key the property value
      // stays and the option is only logged.
      var optionAttributes = PxmlStringTokenizer.GetKeyValuePairsFromElementList("option", xmlReportFrame);
      var displayAttributes = PxmlStringTokenizer.GetKeyValuePairsFromElementList("property", xmlReportFrame);
      foreach (KeyValuePair<String, String> kvp in optionAttributes)
      {
        if (!displayAttributes.TryAdd(kvp.Key, kvp.Value))
          Debug.WriteLine("Failed to add header info to report: Key = {0}, Value = {1}", kvp.Key, kvp.Value);
      }
      return displayAttributes;
    }

    /// <summary>
    /// Returns the state value from a status.engine@state signature, or an empty string when the
    /// response signature has no such text.
    /// </summary>
    public String GetEngineStatus()
    {
      var statusEngineRequest = PxmlStringBuilder.AddRootMsgFrame(PxmlStringBuilder.GetRandomId(), "", "<status><get type=\"engine\"/></status>") + "\r\n";
      var statusEngineResponse = _PxmlComm.SendAndWaitForResponse(statusEngineRequest, 3000);
      var newEngineState = "";
      var msgSignature = PxmlStringTokenizer.GetMsgSignature(statusEngineResponse);
      if (msgSignature.Contains("status.engine@state="))
      {
        String[] engineState = msgSignature.Split('=');
        newEngineState = engineState[1].Trim('\"');
      }
      Debug.WriteLine(" Response to engine status request:\r\n '" + statusEngineResponse + "'");

      return newEngineState;
    }

    /// <summary>
    /// Returns code and description; both stay empty when the response holds no alert, and the
    /// description becomes null when the code is not in alertLUT.
    /// </summary>
    public String[] GetFaultStatus()
    {
      var statusFaultRequest = PxmlStringBuilder.AddRootMsgFrame(PxmlStringBuilder.GetRandomId(), "", "<status><get type=\"fault\"/></status>") + "\r\n";
      var statusFaultResponse = _PxmlComm.SendAndWaitForResponse(statusFaultRequest, 3000);
      var alert = new String[2] { "", "" };
      var msgSignature = PxmlStringTokenizer.GetMsgSignature(statusFaultResponse);
      if (msgSignature.Contains("status.fault@alert="))
      {
        String[] engineAlert = msgSignature.Split('=');
        alert[0] = engineAlert[1].Trim('\"');
        if (!alertLUT.TryGetValue(alert[0], out alert[1]))
          Debug.WriteLine("Solicited alert: alertLUT dictionary does not contain entry for key " + alert[0] + ".");
      }
      Debug.WriteLine(" Response to engine status request:\r\n '" + statusFaultResponse + "'");

      return alert;
    }

    /// <summary>
    /// Shared by the listener and GetFaultStatus; codes match as exact strings, and two codes map
    /// to the same description.
    /// </summary>
    private Dictionary<String, String> alertLUT = new Dictionary<String, String>(){
      { "0000", "No Fault" },
      { "2001", "Paper Out" },
      { "2002", "Paper Jam" },
      { "2301", "Barcode Fails Specification" },
      { "2407", "Barcode Fails Specification" },
      { "2418", "Print Head Open" }
    };

    private Boolean _disposed = false;

    /// <summary>
    /// Wraps a raw connection in its own PxmlComm; this and the PxmlComm constructor leave
    /// _sdkManagedComm false, so Dispose does not release the connection.
    /// </summary>
    internal PrinterMonitor(TcpConnection connection)
    {
      _PtrComm = connection;
      _PxmlComm = new PxmlComm(_PtrComm);
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForEngineStatus += CallbackForEngineState;
      this.SyncCallbackForDisplayStatus += CallbackForDisplayText;
      this.SyncCallbackForAlertStatus += CallbackForAlertText;
    }

    internal PrinterMonitor(PxmlComm xmlComm)
    {
      _PxmlComm = xmlComm;
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForEngineStatus += CallbackForEngineState;
      this.SyncCallbackForDisplayStatus += CallbackForDisplayText;
      this.SyncCallbackForAlertStatus += CallbackForAlertText;
    }

    /// <summary>
    /// Obtains the connection from the shared PxmlCommController by descriptor and marks it
    /// managed, so Dispose releases it under the same descriptor.
    /// </summary>
    public PrinterMonitor(String commDescriptor)
    {
      _sdkManagedComm = true;
      _managedDescriptor = commDescriptor;
      var PxmlController = PxmlCommController.Instance;
      _PxmlComm = PxmlController.CreatePxmlComm(commDescriptor);
      _myXmlId = PxmlStringBuilder.GetRandomObjectId();
      SyncContext = AsyncOperationManager.SynchronizationContext;
      this.SyncCallbackForEngineStatus += CallbackForEngineState;
      this.SyncCallbackForDisplayStatus += CallbackForDisplayText;
      this.SyncCallbackForAlertStatus += CallbackForAlertText;
    }

    private void CallbackForEngineState(object sender, String newEngineState)
    {
      // Checked again because the delegate may be cleared between the post and its run on
      // SyncContext; a null delegate then drops the update.
      if (EngineStatusCallback != null)
      {
        EngineStatusCallback(newEngineState);
      }
    }

    private void CallbackForDisplayText(object sender, String[] panelText)
    {
      if (DisplayStatusCallback != null)
      {
        DisplayStatusCallback(panelText);
      }
    }

    private void CallbackForAlertText(object sender, String[] alertText)
    {
      if (AlertStatusCallback != null)
      {
        AlertStatusCallback(alertText);
      }
    }

    #region Disposal
    // deconstructors cannot have access modifiers or parameters.
    // called when the garbage collector release the object; may never be called otherwise.
    // use the Dispose() function to clean up the object.
    // This destructor calls the Dispose function with false to indicate that it was called by the GC not used by the user.
    ~PrinterMonitor()
    {
      // On the finalizer path only the disposed flag is set; the listener and the managed
      // connection are not touched.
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
          _engineStatusListening = _displayStatusListening = _alertStatusListening = false;
          // Clearing the fields directly skips the setters, so no disable requests go to the
          // printer; the refresh then sees all three off and disconnects a running listener.
          MsgListenerCtrlRefresh();

          Debug.WriteLine("~Disposing object " + this.GetType().Name);
          // Only descriptor-built monitors hand back their connection; ones given a connection or
          // PxmlComm leave it with the caller.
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
