using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.Service;

namespace RALMEDEX.DASLib.DASFactory
{
    public class DASFactory : IDisposable
    {
        private static string _language = null;
        /// <summary>
        /// Manually set a language
        /// </summary>
        public string Language
        {
            get
            {
                return _language;
            }
            set
            {
                _language = value;
                // A null or empty value keeps the current culture. Only the calling thread's UI
                // culture changes, and the static field is shared by every instance.
                if (!string.IsNullOrEmpty(_language))
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(_language);
                }
            }
        }

        #region singleton enforcement code

        /// <summary>
        /// The name of the Flag that exists in the the kernel to enforce singleton behaviour
        /// </summary>
        private const string SingletonFlagName = "RALMEDEXRecorderMutex";

        /// <summary>
        /// This is the mutex for the kernel flag.  A null (no existing instance) indicates that the kernel flag
        /// is not being touched by this process.  A non-null value indicates that this process has some other instance
        /// of the mutex and we must not allow another instance of this application
        /// </summary>
        private static Mutex SingletonFlag = null;
        /// <summary>
        /// A lock to ensure that the singleton flag is not being changed by multiple threads
        /// </summary>
        private static object SingletonFlagLock = new object();
        /// <summary>
        /// True while this factory holds the singleton flag, which its Dispose then releases
        /// </summary>
        private bool _ownsSingletonFlag;

        /// <summary>
        /// This method is a private used only during construction.  Tries to gain control of singleton flag
        /// and throws an exception if unable, if successful leaves the flag in place
        /// </summary>
        /// <exception cref="SingletonFaultException">One of us is already running</exception>
        private static void TakeDASFactoryOwnership()
        {
            // The lock keeps two threads in this process from both seeing a null flag and both
            // creating the mutex. The named mutex covers other processes.
            lock (SingletonFlagLock)
            {
                if (SingletonFlag != null)
                {
                    throw new SingletonFaultException("You can only run one instance of DASFactory at a time, exiting");
                }

                bool createNew = false;
                try
                {
                    // With initiallyOwned true, the caller owns the mutex only when createNew
                    // comes back true. A false createNew means another process already made it.
                    SingletonFlag = new Mutex(true, SingletonFlagName, out createNew);
                }
                catch (Exception ex)
                {
                    throw new SingletonFaultException("DASFactory failed to create mutex", ex);
                }
                if (!createNew)
                {
                    // The Mutex object created when createNew is false is closed here, and the
                    // flag stays null, so a later attempt starts from a clean state.
                    SingletonFlag.Close();
                    SingletonFlag = null;
                    throw new SingletonFaultException("You can only run one of the RALMEDEX applications at a time, exiting");
                }
            }
        }

        /// <summary>
        /// This method will return true/false based on whether or not a DasFactory object could be created.  
        /// Useful for other applications using DasFactory to control starting it in the user program.  This function
        /// does not guarantee that the DasFactory will continue to be able to start for the remainder of the lifetime
        /// of your application, although it does indicate that DasFactory was not able to start at this point int the
        /// lifetime of your application.
        /// </summary>
        /// <returns>true means that DasFactory could be created, false means that the application is
        /// using existing DasFactory and will not allow another instance to be created.</returns>
        public static bool CanDASFactoryStart()
        {
            return CanDASFactoryStart(false);
        }

        /// <summary>
        /// This method will return true/false based on whether or not a DasFactory object could be created.  
        /// Useful for other applications using DasFactory to control starting it in the user program.  This function
        /// does not guarantee that the DasFactory will continue to be able to start for the remainder of the lifetime
        /// of your application, although it does indicate that DasFactory was not able to start at this point int the
        /// lifetime of your application.
        /// </summary>
        /// <param name="bTakeControl">Even if we are not able to create a factory do we then take control
        /// of the singleton such that we will not be able to start a factory externally.</param>
        /// <returns>true means that DasFactory could be created, false means that the application is
        /// using existing DasFactory and will not allow another instance to be created.</returns>
        public static bool CanDASFactoryStart(bool bTakeControl)
        {
            lock (SingletonFlagLock)
            {
                // Instance of the factory flag, exists, so we can't start
                if (SingletonFlag != null)
                {
                    return false;
                }
                Mutex SF = null;
                try
                {
                    bool createNew = false;
                    // Probes with initiallyOwned false, so the mutex is not acquired. createNew is
                    // true only when no other holder of the name exists at this moment.
                    SF = new Mutex(false, SingletonFlagName, out createNew);
                    // Only if we gain control of the flag can we start, otherwise
                    // we return false
                    if (createNew == false)
                    {
                        return false;
                    }

                    // We know that we were able to take control of it so return true
                    return true;
                }
                catch (Exception ex)
                {
                    DialogResult res = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.DASFactory_FailedToCreateMutex + ex.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.DASFactory_FailedToCreateMutex, ex, res);
                    return false;
                }
                finally
                {
                    // We always leave here with no mutex object
                    // if false == bTakeControl that means that we throw away the mutex that we
                    // received.  If we got here and we are taking control of it then we throw it
                    // away since we can't create an factory.
                    if (false == bTakeControl)
                    {
                        if (SF != null)
                        {
                            // Closing the probe handle releases this process's reference to the
                            // name, so a factory can still create it afterwards.
                            SF.Close();
                        }
                        SF = null;
                    }
                    else
                    {
                        // This path keeps the Mutex instance as the process flag whatever the
                        // result. A later TakeDASFactoryOwnership in this process then throws
                        // because the flag is non-null, and CanDASFactoryStart returns false.
                        SingletonFlag = SF;
                    }
                }
            }

        }
        #endregion

        #region Factory-wide attributes
        /// <summary>
        /// This flag tells the factory all of the dependent factory objects to open and listen
        /// to the SDB command port when it is talking to a SBox.
        /// </summary>
        private bool _bAllowSDBCommandPort = true;
        /// <summary>
        /// This attribute tells the factory whether to open and listen on SDB command ports
        /// </summary>
        public bool AllowSDBCommandPort 
        { 
            get 
            { 
                return _bAllowSDBCommandPort; 
            } 
            set 
            { 
                _bAllowSDBCommandPort = value; 
            } 
        }

        /// <summary>
        /// IP address associated with Ethernet connection
        /// </summary>
        private string _ipAddress = string.Empty;
        /// <summary>
        /// IP address attribute for Ethernet connection
        /// At this time, only single IP Ethernet connections are supported
        /// </summary>
        public string HostIpAddress { get { return _ipAddress; } set { _ipAddress = value; } }

        /// <summary>
        /// This flag controls whether DASFactory will check the KeepAlive state of the
        /// SLICE6Air. Use for loaner cases when the sensor module is not known to be connected.
        /// </summary>
        private bool _enableSLICEKeepAlive = true;

        /// <summary>
        /// This attribute tells the factory whether to check the SLICE6Air keepalive. Use for
        /// loaner cases when the sensor module is not known to be connected
        /// </summary>
        /// <remarks>
        /// Ethernet device keepalive may interrupt specialized long-running operations
        /// This flag may need to be disabled during those times, otherwise they will fail if response time falls below 2sec
        /// </remarks>
        public bool EnableSLICEKeepAlive { get { return _enableSLICEKeepAlive; } set { _enableSLICEKeepAlive = value; } }

        /// <summary>
        /// Host names of the Ethernet connected devices.  Setting the list removes the handlers of hosts that
        /// are no longer listed and creates handlers for the new ones.
        /// </summary>
        public string[] SliceDBHostNames
        {
            get
            {
                lock (SLICEDBHostNameLock)
                {
                    List<string> hostNames = new List<string>();
                    // Names are read from the end of the list backwards, so the returned order is
                    // the reverse of the order the handlers were added in.
                    for (int i = _ethernetHandler.Count - 1; i >= 0; i--)
                    {
                        hostNames.Add(_ethernetHandler[i].SliceDBHostName);
                    }
                    return hostNames.ToArray();
                }
            }
            set
            {
                lock (SLICEDBHostNameLock)
                {
                    List<string> existingHosts = new List<string>();
                    for (int i = _ethernetHandler.Count - 1; i >= 0; i--)
                    {
                        string hostName = _ethernetHandler[i].SliceDBHostName;
                        // A comparison that is case-sensitive and exact. A null array throws here.
                        // A null entry in the array throws when checked against an existing host.
                        if (!Array.Exists(value, s => s.Equals(hostName)))
                        {
                            // The disconnect is queued before the handler is disposed and removed,
                            // so the device gets a disconnect request before its handler goes
                            // away.
                            _ethernetHandler[i].EnqueueDisconnect();
                            _ethernetHandler[i].Dispose();
                            _ethernetHandler.RemoveAt(i);
                        }
                        else
                        {
                            existingHosts.Add(hostName);
                        }
                    }

                    object addLock = new object();
                    // Each new host's handler is built and its setups updated in parallel. Only
                    // the list Add is serialized by addLock, because List<T> is not thread-safe.
                    // A name given twice in value gets one handler.
                    Parallel.ForEach(value.Distinct(), s =>
                    {
                        if (!existingHosts.Contains(s))
                        {
                            EthernetHandling eth = new EthernetHandling(this, UpdateFinishedCallback,
                                new EthernetSliceHandling(_inUtilityMode),
                                new RibeyeHandling(_inUtilityMode),
                                new EthernetSlice2Handling(_inUtilityMode),
                                new EthernetSlice1_5Handling(_inUtilityMode),
                                new EthernetSlice6Handling(_inUtilityMode),
                                new EthernetSlice6AirHandling(_inUtilityMode),
                                new EthernetSlice6DBHandling(_inUtilityMode),
                                new EthernetPowerProHandling(_inUtilityMode),
                                new EthernetTsrAirHandling(_inUtilityMode),
                                new EthernetSlice6DB3Handling(_inUtilityMode),
                                new EthernetSliceProDBHandling(_inUtilityMode),
                                new EthernetSlice6ABRHandling(_inUtilityMode),
                                new EthernetSliceTCHandling(_inUtilityMode));
                            eth.SliceDBHostName = s;
                            eth.UpdateDeviceSetups();
                            lock (addLock)
                            {
                                _ethernetHandler.Add(eth);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Host names of the Ethernet connected TDAS devices
        /// </summary>
        public string[] TDASHostNames
        {
            get
            {
                return EthernetTDASHandler.TDASHostNames;
            }
            set
            {
                EthernetTDASHandler.TDASHostNames = value;
            }
        }

        /// <summary>
        /// This flag allows us to disable USB recognition in DASFactory
        /// </summary>
        private bool _bUseUSB = true;

        /// <summary>
        /// Whether the factory runs in utility mode
        /// </summary>
        private bool _inUtilityMode;

        #endregion

        #region Event processing

        /// <summary>
        /// This is the public event that recipients subscribe to to get the notification event type
        /// triggered.
        /// </summary>
        public event DASFactoryEventHandler DeviceArrived;
        /// <summary>
        /// This method is the trigger to raise notification to the public that we do have a device attached.  It packages
        /// the notification event in the event handler with nothing special turned on.
        /// </summary>
        internal void ReportArrived()
        {
            if (DeviceArrived != null)
                DeviceArrived(this, new DASFactoryEventArgs(Communication.CommunicationResult.ErrorNone));
        }

        /// <summary>
        /// This is the event handler container for the device removed event subscribers
        /// </summary>
        public event DASFactoryEventHandler DeviceRemoved;
        /// <summary>
        /// This method when called will char the event handler to be called so subscribers are notified.
        /// </summary>
        internal void ReportRemoved()
        {
            if (DeviceRemoved != null)
                DeviceRemoved(this, new DASFactoryEventArgs(Communication.CommunicationResult.FaultRemoved));
        }

        /// <summary>
        /// This is the event handler container for the device failed event subscribers
        /// </summary>
        public event DASFactoryEventHandler DeviceFailed;
        /// <summary>
        /// This method when called will char the device failed event handler to be called so subscribers are notified.
        /// </summary>
        internal void ReportFailed()
        {
            if (DeviceFailed != null)
                DeviceFailed(this, new DASFactoryEventArgs(Communication.CommunicationResult.FaultAssignment));
        }

        #endregion

        #region Handler list memebers

        /// <summary>
        /// This is the handler for EthernetHandling (Device Access Support classes for Ethernet Based devices
        /// </summary>
        private readonly List<EthernetHandling> _ethernetHandler = new List<EthernetHandling>();
		private static readonly object SLICEDBHostNameLock = new object();
        private WinUSBHandling WinUSBHandler;               // This is the handler for WinUSB Support classes for CMxx direct devices
        private CDCUSBHandling CDCUSBHandler;               // Support for directly connect SLICE2 devices
        private WinUSBHandling WinUSB1_5Handler;            // This is the handler for SLICE1.5 directly connected (WU)
        private WinUSBHandling WinTsrAirHandler;            // This is the handler for directly connected TSR AIR devices
        private EthernetTDASHandling EthernetTDASHandler;   // This is the handler for EthernetTDAS Support Classes for directly connected TDAS devices
        #endregion

        /// <summary>
        /// This is the default constructor, builds the Factory is runtime mode
        /// </summary>
        /// <param name="InUtilityMode">Are we in utility mode</param>
        /// <remarks>This is a synchronous method</remarks>
        public DASFactory(bool InUtilityMode)
        {
            Init(InUtilityMode, true, _bUseUSB);
        }

        /// <summary>
        /// Setting logPath writes the static _logPath, so the log folder changes for every factory
        /// in the process.
        /// </summary>
        public DASFactory(bool InUtilityMode, string logPath)
        {
            _logPath = logPath;
            Init(InUtilityMode, true, _bUseUSB);
        }

	    public DASFactory(bool InUtilityMode, string logPath, bool takeControl)
	    {
		    _logPath = logPath;
		    Init(InUtilityMode, takeControl, _bUseUSB);
	    }

	    public DASFactory(
		    bool InUtilityMode,
		    string logPath,
		    bool takeControl,
		    bool bUseUSB)
	    {
		    _logPath = logPath;
		    _bUseUSB = bUseUSB;
		    Init(InUtilityMode, takeControl, _bUseUSB);
	    }
		
		/// <summary>
		/// Determines whether the "Takeover" instance has completed instantiating. This will be public to allow
		/// TA to access
		/// </summary>
		public bool InitComplete { get; private set; }

        /// <summary>
        /// This is the constructor we use in utility mode
        /// </summary>
        /// <param name="InUtilityMode">if this is true we are in utility mode otherwise we are in runtime</param>
        /// <param name="TakeControl">Determines whether the factory will take control initially.</param>
        /// <remarks>This is a synchronous method</remarks>
        public DASFactory(bool InUtilityMode, bool TakeControl)
        {
            Init(InUtilityMode, TakeControl, _bUseUSB);
        }

        /// <summary>
        /// The general purpose initialization, used by all the other DasFactory constructors
        /// </summary>
        /// <param name="InUtilityMode">This tells DasFactory if it's running in Utility Mode or not</param>
        /// <param name="TakeOwnership">If this is true the singleton flag is set for us to take control</param>
        /// <remarks>This is a synchronous method</remarks>
        private void Init(bool InUtilityMode, bool TakeOwnership, bool bUseUSB = true)
        {
            _inUtilityMode = InUtilityMode;
            if (TakeOwnership)
            {
                TakeDASFactoryOwnership();
                _ownsSingletonFlag = true;
            }

            #region Instantiation of support file handlers
            // When bUseUSB is false, the USB handler fields stay null, and every other method
            // checks them for null before use.
            if (bUseUSB == true)
            {
                WinUSBHandler = new WinUSBHandling(this, UpdateFinishedCallback, new WinUSBSliceHandling(InUtilityMode));
                CDCUSBHandler = new CDCUSBHandling(this, UpdateFinishedCallback, new WinUSBSlice2Handling(InUtilityMode));
                WinUSB1_5Handler = new WinUSBHandling(this, UpdateFinishedCallback, new WinUSBSlice1_5Handling(InUtilityMode));
                WinTsrAirHandler = new WinUSBHandling(this, UpdateFinishedCallback, new WinUSBTsrAirHandling(InUtilityMode));
            }

            EthernetTDASHandler = new EthernetTDASHandling(this, UpdateFinishedCallback, new TDASEthernetSetup(InUtilityMode));
            // TDAS setups are loaded before InitComplete is set, so Refresh cannot begin while
            // this runs.
            EthernetTDASHandler.UpdateDeviceSetups();
		    InitComplete = true;
            #endregion
        }

        public delegate void RefreshFinishedAction();
        /// <summary>
        /// Tracks one handler through a refresh. The first ActionFinished marks connect done and
        /// the second marks disconnect done. Any further calls leave it finished.
        /// </summary>
        private class RefreshFlags
        {
            private bool ConnectDone { get; set; }
            private bool DisconnectDone { get; set; }
            private DeviceHandling Target { get; set; }

            public RefreshFlags(DeviceHandling _dev)
            {
                Target = _dev;
                ConnectDone = DisconnectDone = false;
            }

            public void Start()
            {
                Target.EnqueueConnect();
            }

            public void DoNext()
            {
                Target.EnqueueDisconnect();
            }

            public void ActionFinished()
            {
                if (ConnectDone)
                    DisconnectDone = true;
                else
                    ConnectDone = true;
            }

            public bool AllFinished()
            {
                return (ConnectDone && DisconnectDone);
            }
        }

        /// <summary>
        /// Hosts the factory on its own message loop thread, started by Application.Run in the
        /// event-handler constructor. Init runs from this form's Load, not on the caller's thread.
        /// </summary>
        private class HiddenForm: Form
        {
            public bool InUtilityMode { get; set; }
            public bool TakeOwnership { get; set; }

            public DASFactory Factory { get; private set; }
            public HiddenForm(DASFactory factory)
            {
                this.Factory = factory;
            }

            internal void DoRefresh(RefreshFinishedAction action)
            {
                Factory.Refresh(action);
            }
        }
        /// <summary>
        /// Each factory built with the event-handler constructor has its own form.
        /// </summary>
        private HiddenForm _hiddenForm;

        /// <summary>
        /// This is the constructor we use in utility mode. It is copied here as we  changed the factory to take 
        /// the arrived, removed, failed methods as passed in parameters and hide the form, set those parameters in the form, 
        /// then have the hidden form assume control 
        /// </summary>
        /// <param name="InUtilityMode">if this is true we are in utility mode otherwise we are in runtime</param>
        /// <param name="TakeOwnership">Determines whether the factory will take control initially.</param>
        /// <param name="arrived">this is passed to hidden form as the event handler for arrival. It must hook up here or else we have a condition
        /// where the factory sends out arrival events but nothing hooked up to receive them. this would be true for the General TA.</param>
        /// <param name="removed">this is passed to hidden form as the event handler for removal</param>
        /// <param name="failed">this is passed to hidden form as the event handler for failed</param>
        /// <remarks>This is a synchronous method</remarks>
        public DASFactory(bool InUtilityMode, bool TakeOwnership, DASFactoryEventHandler arrived, DASFactoryEventHandler removed, DASFactoryEventHandler failed)
        {
            _inUtilityMode = InUtilityMode;
            if (TakeOwnership)
            {
                TakeDASFactoryOwnership();
                _ownsSingletonFlag = true;
            }
            //create a hidden form here
            _hiddenForm = new HiddenForm(this);
            _hiddenForm.InUtilityMode = InUtilityMode;
            _hiddenForm.Load += _hiddenForm_Load;
            // Handlers are attached before the form starts, so arrival events raised while Init
            // enumerates devices already reach the caller's handler.
            _hiddenForm.Factory.DeviceArrived += arrived;
            _hiddenForm.Factory.DeviceFailed += failed;
            _hiddenForm.Factory.DeviceRemoved += removed;
            // The constructor returns before Init has run. Handler fields stay null and
            // InitComplete stays false until Load fires on the form thread, so callers must allow
            // for that, as Refresh does by waiting.
            Task.Run(() =>
                Application.Run(_hiddenForm)
            );
        }

        private void _hiddenForm_Load(object sender, EventArgs e)
        {
            _hiddenForm.MinimizeBox = false;
            _hiddenForm.MaximizeBox = false;
            _hiddenForm.ShowInTaskbar = false;
            _hiddenForm.ShowIcon = false;
            _hiddenForm.Height = 0;
            _hiddenForm.Width = 0;
            _hiddenForm.Visible = false;
            _hiddenForm.FormBorderStyle = FormBorderStyle.None;
            _hiddenForm.WindowState = FormWindowState.Minimized;
            // TakeOwnership on the form is never set, so it is false here, and ownership is taken
            // once in the constructor rather than again in Init. USB handling is always enabled on
            // this path.
            // Under Mono the settings above recreate the window, which raises Load again inside
            // this one. Init runs only once, or a second set of handlers would replace the first
            // while the first still gets the device messages.
            if (_hiddenForm.Factory.InitComplete)
                return;
            _hiddenForm.Factory.Init(_hiddenForm.InUtilityMode, _hiddenForm.TakeOwnership, true);
        }


        /// <summary>
        /// This method creates a complete list of all of the directly connected and ethernet connected DAS
        /// items and returns in a list
        /// </summary>
        /// <returns>A combined populated list of communication objects</returns>
        public List<IDASCommunication> GetDASList()
        {
            List<IDASCommunication> retVal = new List<IDASCommunication>();

            // The order here sets the unsorted list order: USB handlers, then SliceDB Ethernet
            // hosts, then TDAS. GetDevList uses a different USB order.
            if (WinUSBHandler != null) retVal.AddRange(WinUSBHandler.GetDASList());
            if (CDCUSBHandler != null) retVal.AddRange(CDCUSBHandler.GetDASList());
            if (WinUSB1_5Handler != null) retVal.AddRange(WinUSB1_5Handler.GetDASList());
            if (WinTsrAirHandler != null) retVal.AddRange(WinTsrAirHandler.GetDASList());
            lock (SLICEDBHostNameLock)
            {
	            foreach (EthernetHandling eth in _ethernetHandler)
	            {
		            retVal.AddRange(eth.GetDASList());
	            }
            }
            retVal.AddRange(EthernetTDASHandler.GetDASList());

            return retVal;
        }

        /// <summary>
        /// Retrieve a list of communication object sorted on Das display order
        /// This list MUST be sorted properly or UI will break
        /// </summary>
        /// <returns>A combined populated sorted list of communication objects</returns>
        public List<IDASCommunication> GetSortedDASList()
        {
            // SliceDB units are taken out before sorting and put back afterwards. Each one is
            // placed just before the first sorted unit whose connect string starts with its IP
            // (the text before the first ':') and a ':'. A unit with no match goes at the end.
            List<IDASCommunication> retVal = GetDASList();
            List<IDASCommunication> extraUnits = new List<IDASCommunication>();
            for (int i = (retVal.Count - 1); i >= 0; i--)
            {
                if (retVal[i] is EthernetSliceDB)
                {
                    extraUnits.Add(retVal[i]);
                    retVal.RemoveAt(i);
                }
            }
            retVal.Sort(CompareDas);
            for (int i = 0; i < extraUnits.Count; i++)
            {
                string targetIpAddress = (extraUnits[i] as RALMEDEX.DASLib.Communication.ICommunication).ConnectString.Split(':')[0];
                for (int j = 0; j <= retVal.Count; j++)
                {
                    if (j == retVal.Count || (retVal[j] as RALMEDEX.DASLib.Communication.ICommunication).ConnectString.StartsWith(targetIpAddress + ":"))
                    {
                        retVal.Insert(j, extraUnits[i]);
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Orders by DasDisplayOrder, with serial number as the tie-breaker. A unit with null
        /// ConfigData sorts before the other unit, and two nulls compare equal. A null
        /// SerialNumber on equal display orders throws.
        /// </summary>
        public static int CompareDas(IDASCommunication left, IDASCommunication right)
        {
            if (object.ReferenceEquals(left, right))
            {
                return 0;
            }
            if (null == left.ConfigData)
            {
                return null == right.ConfigData ? 0 : -1;
            }

            if (null == right.ConfigData)
            {
                return 1;
            }
            if (left.ConfigData.DasDisplayOrder == right.ConfigData.DasDisplayOrder)
            {
                //make sure that we do get a stable sort, which is demonstratable by using mixed numeric/string serialnumbers with
                //display ordering not set, this is actually a rare condition with SLICE6Air, SODL and PowerPro
                return left.SerialNumber.CompareTo(right.SerialNumber);
            }
            else
            {
                return left.ConfigData.DasDisplayOrder.CompareTo(right.ConfigData.DasDisplayOrder);
            }
        }

        /// <summary>
        /// Get a collection of just the communications objects of this factory
        /// </summary>
        /// <returns>List of communications objects</returns>
        public List<RALMEDEX.DASLib.Communication.ICommunication> GetDevList()
        {
            List<RALMEDEX.DASLib.Communication.ICommunication> retVal = new List<RALMEDEX.DASLib.Communication.ICommunication>();

            if (CDCUSBHandler != null) retVal.AddRange(CDCUSBHandler.GetDevList());
            if (WinUSB1_5Handler != null) retVal.AddRange(WinUSB1_5Handler.GetDevList());
            if (WinTsrAirHandler != null) retVal.AddRange(WinTsrAirHandler.GetDevList());
            if (WinUSBHandler != null) retVal.AddRange(WinUSBHandler.GetDevList());
            lock (SLICEDBHostNameLock)
            {
	            foreach (EthernetHandling eth in _ethernetHandler)
	            {
		            retVal.AddRange(eth.GetDevList());
	            }
            }
            retVal.AddRange(EthernetTDASHandler.GetDevList());

            return retVal;
        }

        /// <summary>
        /// This call will the devices directly connected and ethernet connected
        /// </summary>
        public void DetachAllDevices()
        {
            bool bRemovals = false;

            if (WinUSBHandler != null && WinUSBHandler.DetachAllDevices()) bRemovals = true;
            if (CDCUSBHandler != null && CDCUSBHandler.DetachAllDevices()) bRemovals = true;
            if (WinUSB1_5Handler != null && WinUSB1_5Handler.DetachAllDevices()) bRemovals = true;
            if (WinTsrAirHandler != null && WinTsrAirHandler.DetachAllDevices()) bRemovals = true;
            lock (SLICEDBHostNameLock)
            {
	            foreach (EthernetHandling eth in _ethernetHandler)
	            {
		            if (eth.DetachAllDevices()) bRemovals = true;
	            }
            }
            if (EthernetTDASHandler.DetachAllDevices()) bRemovals = true;

            // One removal event is raised for the whole detach, and only if at least one handler
            // reported detaching something.
            if (bRemovals) ReportRemoved();
        }

        /// <summary>
        /// This queries to determine if we have communication objects, stops the communications if started, and
        /// disposes all of the child handling objects.
        /// </summary>
        /// <remarks>Dispose the usb handler here</remarks>
        public void Dispose()
        {
            // Keeps the static mutex reachable up to this point. An owning factory releases the
            // flag at the end, so a new owning factory can be built after this one.
            GC.KeepAlive(SingletonFlag);

            if (WinUSBHandler != null)
            {
                WinUSBHandler.Dispose();
                WinUSBHandler = null;
            }

            if (CDCUSBHandler != null)
            {
                CDCUSBHandler.Dispose();
                CDCUSBHandler = null;
            }

            if (WinUSB1_5Handler != null)
            {
                WinUSB1_5Handler.Dispose();
                WinUSB1_5Handler = null;
            }

            if (WinTsrAirHandler != null)
            {
                WinTsrAirHandler.Dispose();
                WinTsrAirHandler = null;
            }
            lock (SLICEDBHostNameLock)
            {
	            foreach (EthernetHandling eth in _ethernetHandler)
	            {
		            eth.Dispose();
	            }
	            _ethernetHandler.Clear();
            }
            // The TDAS handler is set to null, so GetDASList, GetDevList, DetachAllDevices or
            // Refresh called after Dispose throws NullReferenceException.
            if (EthernetTDASHandler != null)
            {
                EthernetTDASHandler.Dispose();
                EthernetTDASHandler = null;
            }
            // Closing the hidden form ends its message loop and thread.
            if (_hiddenForm != null && _hiddenForm.IsHandleCreated)
                _hiddenForm.BeginInvoke(new Action(_hiddenForm.Close));
            if (_ownsSingletonFlag)
            {
                lock (SingletonFlagLock)
                {
                    try
                    {
                        SingletonFlag.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // Taken on another thread; closing the handle still gives the name back.
                    }
                    SingletonFlag.Close();
                    SingletonFlag = null;
                }
                _ownsSingletonFlag = false;
            }
        }

        /// <summary>
        /// Folder in which the log files are written
        /// </summary>
        private static string _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        public static string LogPath
        {
            get
            {
                return _logPath;
            }
        }

        #region private members to support refreshing connectivity

        private int RefreshLock = 0;
        RefreshFinishedAction CurrentRefreshFinishedAction = null;
        private readonly Object UpdateFinishedCallbackLock = new Object();
        private Dictionary<DeviceHandling, RefreshFlags> DeviceStates;

        /// <summary>
        /// Runs each time a handler finishes a queued connect or disconnect. The first callback for
        /// a handler marks its connect done and queues the disconnect; the second marks the
        /// disconnect done. When every handler in DeviceStates has finished both, the stored action
        /// is cleared and then invoked exactly once, all inside the lock.
        /// </summary>
        private void UpdateFinishedCallback(DeviceHandling dev)
        {
            lock (UpdateFinishedCallbackLock)
            {
                // With no refresh in progress, a callback from a handler is ignored, so connect
                // and disconnect work started outside Refresh never touches DeviceStates.
                if (null == CurrentRefreshFinishedAction)
                {
                    return;
                }

                // DeviceStates must hold every handler that can call back; a handler added after
                // SetupRefreshActions built the dictionary would make this indexer throw
                // KeyNotFoundException.
                DeviceStates[dev].ActionFinished();
                if (DeviceStates[dev].AllFinished() == false)
                {
                    DeviceStates[dev].DoNext();
                    return; //keep going
                }

                //check all Hardware options
                //if they've all put their all-clear flag, this is all done, call the finalizer
                //if any of the flags are false, one or more objects is still working...
                if (DeviceStates.Count(flags => flags.Value.AllFinished()) == DeviceStates.Count)
                {
                    // The action is cleared before it is invoked, so a Refresh started from inside
                    // the finished action is not rejected as busy by the
                    // CurrentRefreshFinishedAction check.
                    var finishedActions = CurrentRefreshFinishedAction;
                    CurrentRefreshFinishedAction = null;
                    finishedActions();
                }
            }
        }

        /// <summary>
        /// Builds a fresh two-step tracker (connect then disconnect) for each present handler and
        /// only then starts them all. The whole setup runs under UpdateFinishedCallbackLock, so a
        /// handler that finishes quickly cannot run its callback against a half-filled dictionary.
        /// </summary>
        private void SetupRefreshActions(RefreshFinishedAction action)
        {
            lock (UpdateFinishedCallbackLock)
            {
                DeviceStates = new Dictionary<DeviceHandling, RefreshFlags>();
                if (WinUSBHandler != null)
                    DeviceStates.Add(WinUSBHandler, new RefreshFlags(WinUSBHandler));
                if (CDCUSBHandler != null)
                    DeviceStates.Add(CDCUSBHandler, new RefreshFlags(CDCUSBHandler));
                if (WinUSB1_5Handler != null)
                    DeviceStates.Add(WinUSB1_5Handler, new RefreshFlags(WinUSB1_5Handler));
                if (WinTsrAirHandler != null)
                    DeviceStates.Add(WinTsrAirHandler, new RefreshFlags(WinTsrAirHandler));

                lock (SLICEDBHostNameLock)
                {
	                foreach (EthernetHandling eth in _ethernetHandler)
	                {
		                DeviceStates.Add(eth, new RefreshFlags(eth));
	                }

	                DeviceStates.Add(EthernetTDASHandler, new RefreshFlags(EthernetTDASHandler));

                    // The finish action is stored before any Start call; otherwise early callbacks
                    // would see a null action and be dropped, and the refresh would never
                    // complete.
                    CurrentRefreshFinishedAction = action;

                    if (WinUSBHandler != null)
                        DeviceStates[WinUSBHandler].Start();
                    if (CDCUSBHandler != null)
                        DeviceStates[CDCUSBHandler].Start();
                    if (WinUSB1_5Handler != null)
                        DeviceStates[WinUSB1_5Handler].Start();
                    if (WinTsrAirHandler != null)
                        DeviceStates[WinTsrAirHandler].Start();

	                foreach (EthernetHandling eth in _ethernetHandler)
	                {
		                DeviceStates[eth].Start();
	                }
                }

                DeviceStates[EthernetTDASHandler].Start();
            }
        }

        /// <summary>
        /// This asynchronous method starts a refresh of all of the DAS items asynchronously and upon completion will call the
        /// provided action upon refresh.  This does cause the WinUsbHandler to close all devices and does result in the whole
        /// set being rebuilt.
        /// </summary>
        /// <param name="action">The action to perform upon conclusion of the refresh</param>
        public void Refresh(RefreshFinishedAction action)
        {
            if (action == null)
                throw new ArgumentException("Refresh: You must provide an action");

            // Waits until Init has set InitComplete, which matters for the hidden-form
            // constructor, where Init runs later in the form's Load on another thread. If Init
            // never completes, this loop spins forever.
            while (!InitComplete)
            {
                Thread.Sleep(50);
            }

            // Interlocked.Exchange sets the flag to 1 and returns the old value, so only one
            // caller gets 0 and proceeds; any concurrent caller sees 1 and gets BusyException.
            if (System.Threading.Interlocked.Exchange(ref RefreshLock, 1) != 0)
            {
                throw new BusyException("only one refresh at a time");
            }
            // RefreshLock only guards setup. A refresh is still running until the finish callback
            // clears CurrentRefreshFinishedAction, so a second request is refused here and the
            // flag is released before throwing.
            if (CurrentRefreshFinishedAction != null)
            {
                System.Threading.Interlocked.Exchange(ref RefreshLock, 0);
                throw new BusyException("only one refresh at a time");
            }

            SetupRefreshActions(action);

            // The flag is released as soon as setup returns, while the refresh itself goes on in
            // the handlers. Refresh returns before completion, and the action runs later from a
            // handler callback.
            System.Threading.Interlocked.Exchange(ref RefreshLock, 0);
        }

        #endregion
    }
}
