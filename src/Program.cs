/*
 * Runs as a fax-receive engine under a main process. Main checks that the main process is running,
 * reads thirteen positional arguments, opens the write pipe back to it and configures a PCFaxJob
 * for a LAN or USB printer. InitPCFaxJob hooks FaxDataHandler, which turns job events into code
 * strings plus follow-up lines written to the pipe and the log. Two watcher threads end the
 * process: one once the main process has been missing on three checks, one as soon as any of three
 * named mutexes exists. A failed pipe write also ends the process at once.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Security.AccessControl;
using System.Xml;
using BrpcFax;
using System.Security.Principal;

namespace IxdaZo
{
    /// <summary>
    /// All state is static and shared by Main, the job's event handler and both watcher threads;
    /// the fields are filled while parsing arguments, before those threads start, except
    /// saveFolder, which FaxDataHandler may replace later.
    /// </summary>
    class Program
    {
        #region vars

        /// <summary>
        /// Statuflag of fax reception
        /// </summary>
        private enum RXstatus
        {
            RXstatusWaitINIT = 0,      // Waiting begin of session
            RXstatusWaitATH = 1,       // Waiting completion of hook up of line
            RXstatusWaitATZ = 2,       // Waiting completion of initialization because reset general state 
            RXstatusWaitATF = 3,       // Waiting completion of setting of fax mode1
            RXstatusWaitATE = 4,       // Waiting completion of setting of fax mode2
            RXstatusWaitATM = 5,       // Waiting completion of setting of fax mode3
            RXstatusWaitATL = 6,       // Waiting completion of setting of fax mode4
            RXstatusWaitFCR = 7,       // Waiting to begin fax reception
            /// <summary>
            /// This member has no explicit value, so it takes 8, one past the explicit 7 above, and
            /// each later member adds one more.
            /// </summary>
            RXstatusWaitFDISQUERY,	   // Waiting completion of query of Setting
            RXstatusWaitFDIS,          // Waiting completion of setting of Receive ability
            RXstatusWaitFBOR,          // Waiting that the "FBOR(20)" is received
            RXstatusWaitRING,          // Waiting intervention of RING
            RXstatusWaitATA,           // Waiting completion of response of RING
            RXstatusWaitFDR,           // Waiting reception of facsimile command
            RXstatusWaitDC2,           // Waiting reception of NSS or DCS received first time
            RXstatusWaitFDR2,          // Waiting reception of next command
            RXstatusWaitATH0,          // After completion of fax reception
            RXstatusWaitCLASS,
            RXstatusWaitFAXCHARCODE,
            RXstatusBR2015APLISUPPORT,
            RXstatusWaitBRFAXQUERY,
            RXstatusWaitBRFAXSTART,
            RXstatusWaitNETOK,
            RXstatusWaitBRFAXRECEIVEDATEANDTIME,
            RXstatusWaitBRTIMEZONE,
            RXstatusWaitBRFAXJOURNALCHARCODE,
            RXstatusWaitBRFAXJOURNALNUMOFRECORD,
            RXstatusWaitBRFAXJOURNALDATA,
            RXstatusWaitBRSTATIONIDNAMECHARCODE,
            RXstatusWaitBRSTATIONIDNAMEDATA,
            RXstatusWaitBRSTATIONIDFAXNUMBER,
            RXstatusWaitBRFAXFROMNAMECHARCODE,
            RXstatusWaitBRFAXFROMDATA,
            RXstatusWaitBRFAXRECEVIEOFF1,
            RXstatusWaitBRFAXRECEVIEOFF2,
            RXstatusWaitBRFAXJOURNALTITLE,
            RXstatusWaitBRFAXJOURNALFOOTER
        }

        #endregion

        #region constant

        /// <summary>
        /// These codes are written to the pipe as the only message when startup stops early; all
        /// three hold the same text.
        /// </summary>
        private const string PARAMERRCODE = "0000";
        private const string CREATELOGERRCODE = "0000";
        private const string INITPCFAXJOBERRCODE = "0000";

        //Const node for repeater
        private const string ROOTS = "Roots";
        /// <summary>
        /// Names for the running-device XML: a Roots element holding Root elements, each with a
        /// UserName attribute. CreateDocument writes this shape and DeleteAllDeviceInSpecifyUser
        /// searches it.
        /// </summary>
        private const string ROOT = "Root";
        private const string USERNAME = "UserName";
        private const string DEVICE = "Device";
        #endregion

        #region posititon

        #region Typeless props

        /// <summary>
        /// Created by PCFaxJob, Used to handle event
        /// </summary>
        private static PCFaxJob pcFaxjob;

        /// <summary>
        /// ModelName of printer
        /// </summary>
        private static string modelName;

        /// <summary>
        /// NodeName of printer
        /// </summary>
        private static string nodeName;

        /// <summary>
        /// VendorId of printer
        /// </summary>
        private static string VID;

        /// <summary>
        /// ProdectID of printer
        /// </summary>
        private static string PID;

        /// <summary>
        /// pipe ,used to communicate with main process 
        /// </summary>
        private static PipeClient pipCom;

        #endregion

        #region Typed props

        private static string errMessage = string.Empty;

        /// <summary>
        /// Connectiontype is USB(LAN) 
        /// </summary>
        private static bool usbConnect = false;

        /// <summary>
        /// The ip of printer
        /// </summary>
        private static string ipAddress = string.Empty;

        /// <summary>
        /// The save folder of received fax file
        /// </summary>
        private static string saveFolder = string.Empty;

        /// <summary>
        /// PcName of printer
        /// </summary>
        private static string pcName = string.Empty;

        /// <summary>
        /// Filetype of the received file
        /// </summary>
        private static FaxFileType saveType = FaxFileType.TIF;

        /// <summary>
        /// The flag to indicate whether need to restore the set of PCFaxRX
        /// The value is true,when faxdataHandler receive 2006
        /// The value is false,when faxdataHandler receive 4000 or 4003
        /// </summary>
        private static bool pcfaxSettingDiaOKFlg = false;

        /// <summary>
        /// The flag to indicate whether need to restore the set of PCFaxRX
        /// The reason for bool is 
        /// FaxJobCompletionEventStatus.Cancelled = 3, But if the printer loss connection, faxdatahander cannot be cancelled
        /// </summary>
        private static bool pcfaxRecieveOFFFlg = false;

        /// <summary>
        /// The flag to indicate whether it is the first time to excute job or not
        /// </summary>
        private static bool settingDiaOKApplyFlg = false;

        /// <summary>
        /// The flag to indicate whether it is the first time to excute job or not
        /// </summary>
        private static bool settingDiaApplyFlg = false;

        /// <summary>
        /// Fax recieve need to off
        /// </summary>
        private static bool needOff = false;


        #endregion

        #endregion

        /// <summary>
        /// Argument positions: 0 is the pipe handle, 1 turns logging on when "1", 2 is "lan" or
        /// "usb", 3 the model, 4 and 5 the node name and IP for LAN or VID and PID for USB, 6 the
        /// save folder, 7 the file type number, 8, 9 and 12 flags set only by "1", 10 the PC name,
        /// and 11 a boolean text whose negation becomes needOff.
        /// </summary>
        static void Main(string[] args)
        {
            // Returns silently when no process has this name; nothing can be reported because the
            // pipe does not exist yet.
            if (Process.GetProcessesByName("PCFAXRX").Length == 0)
            {
                return;
            }

            // Echoes every argument to the console for diagnosis before any validation.
            foreach (var v in args)
            {
                Console.WriteLine(v);
            }

            // Exactly thirteen arguments are required; any other count returns silently, again
            // before a pipe exists.
            if (args.Length != 13)
            {
                return;
            }

            // Logging is set up before the pipe so that a pipe failure can still be logged.
            BRLog.Log.LogEnable = args[1] == "1";
            BRLog.Log.CreateLog(args);



            #region Create Pipe

            pipCom = new PipeClient();

            // Without a pipe nothing can be reported to the main process, so the engine only logs
            // and returns.
            if (!pipCom.CreateWritePipe(args[0]))
            {
                BRLog.Log.Write("Create Pipe Faield");
                return;
            }
            #endregion

            try
            {
                // ToLower lets "LAN" or "Usb" match too; any other connection type sends
                // PARAMERRCODE and stops before a job exists.
                if (args[2].ToLower().Equals("lan"))
                {
                    usbConnect = false;
                    modelName = args[3];

                    // The literal text "null" means no node name and becomes an empty string.
                    if (args[4] != "null")
                    {
                        nodeName = args[4];
                    }
                    else
                    {
                        nodeName = string.Empty;
                    }


                    ipAddress = args[5];

                    pcName = args[10];


                    // Convert.ToBoolean accepts "true" or "false" in any letter case, and other
                    // text throws and ends in the parameter-error catch. For example "true" gives
                    // needOff false, so InitPCFaxJob starts reception.
                    needOff = !Convert.ToBoolean(args[11]);
                }
                else if (args[2].ToLower().Equals("usb"))
                {

                    usbConnect = true;
                    modelName = args[3];
                    // For USB, positions 4 and 5 hold VID and PID; FaxSettingInit treats both
                    // starting with "COM" as a serial port name.
                    VID = args[4];
                    PID = args[5];
                    pcName = args[10];

                    needOff = !Convert.ToBoolean(args[11]);

                }
                else
                {
                    BRLog.Log.Write("ConnectType Error(Except for LAN and USB)");

                    SendMessage2UI(pipCom, PARAMERRCODE);
                    return;
                }


                //Receive enable
                saveFolder = args[6];
                // int.Parse throws on non-numeric text, which the catch below reports; the number
                // is cast directly to FaxFileType.
                saveType = (FaxFileType)int.Parse(args[7]);

                // Each of these flags is true only for the exact text "1"; anything else leaves it
                // false.
                if ("1".Equals(args[8]))
                {
                    pcfaxSettingDiaOKFlg = true;
                }

                if ("1".Equals(args[9]))
                {
                    settingDiaOKApplyFlg = true;
                }


                // The receive-off flag passed to the job always equals needOff.
                pcfaxRecieveOFFFlg = needOff;


                //Setting Dialog open or not
                if ("1".Equals(args[12]))
                {
                    settingDiaApplyFlg = true;
                }

            }
            catch (Exception e)
            {
                // Reached by FormatException from ToBoolean or int.Parse; the code is sent and
                // Main returns before any job is created.
                BRLog.Log.Write("Parameter Error:" + e.Message);

                SendMessage2UI(pipCom, PARAMERRCODE);
                return;
            }

            try
            {

                // InitPCFaxJob blocks on Console.ReadLine, so Main stays here until standard input
                // yields a line or closes, or another thread calls Environment.Exit.
                InitPCFaxJob();
            }
            catch (Exception e)
            {
                BRLog.Log.Write("InitPCFaxJob Err:" + e.Message);
                // Main then returns; if FaxSettingInit already started its foreground watcher
                // thread, that thread keeps the process running.
                SendMessage2UI(pipCom, INITPCFAXJOBERRCODE);
            }
        }

        /// <summary>
        /// Initialize PCFaxJob, Register handler of status
        /// </summary>
        private static void InitPCFaxJob()
        {
            // Pauses two seconds before the job is created.
            Thread.Sleep(2 * 1000);
            pcFaxjob = new PCFaxJob();
            // The handler is attached before reception is started or switched off, so it is in
            // place for the job's status events.
            pcFaxjob.FaxDataHandler += FaxDataHandler;
            // FaxSettingInit dereferences pcFaxjob, so it must run after the job is created; it
            // also starts the mutex watcher.
            FaxSettingInit();


           
            // needOff is the negation of argument 11: false calls ReceiveStart, true calls
            // FaxReceiveOff.
            if (!needOff)
            {
                pcFaxjob.ReceiveStart();  
            }
            else
            {
                pcFaxjob.FaxReceiveOff();
            }

            // Marked as a background thread so its endless loop does not keep the process alive on
            // its own.
            var thread = new Thread(CloseEngine);
            thread.IsBackground = true;
            thread.Start();

            // Holds the main thread here; the watchers and the event handler do the work from now
            // on.
            Console.ReadLine();

        }

        /// <summary>
        /// Open Specify file
        /// </summary> 
        /// <param name="path">Path of specify file</param>
        private static XDocument OpenFile(string path)
        {
            // A missing file is created first, so the Load below normally has a document with one
            // Root for the current user.
            if (!File.Exists(path))
            {
                CreateDocument(path);
            }
            try
            {
                return XDocument.Load(path);
            }
            catch (Exception)
            {
                // An unparseable file is deleted and rebuilt from scratch, so every earlier entry
                // is lost; if the rebuild fails, the second Load throws to the caller.
                File.Delete(path);
                CreateDocument(path);
                return XDocument.Load(path);
            }
        }


        /// <summary>
        /// Create specify file
        /// </summary> 
        /// <param name="path">Path of specify file</param>
        private static bool CreateDocument(string path)
        {
            try
            {
                // create a new XML file, and the data folder that holds it
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Builds Roots with one Root whose UserName is the current Windows user name.
                var declaration = new XDeclaration("1.0", "utf-8", "yes");
                var document = new XDocument(declaration,
                    new XElement(ROOTS,
                        new XElement(ROOT,
                            new XAttribute(USERNAME, Environment.UserName))));
                document.Save(path);
                // Setting access rules
                DirectorySecurity dsSecurity = new DirectorySecurity();
                // WorldSid is the Everyone group; the rule below grants it full control.
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                dsSecurity.AddAccessRule(
                    new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                Directory.SetAccessControl(path, dsSecurity);

                return true;
            }
            catch (Exception)
            {
                // Any failure, including the access-rule step after the file is already saved,
                // returns false; OpenFile ignores the result and just tries to load.
                return false;
            }
        }

        /// <summary>
        /// Delete all device info in specify user
        /// </summary>
        /// <param name="path">Path of specify file</param>
        /// <param name="userName">Username of specify user</param>  
        public static void DeleteAllDeviceInSpecifyUser(string path, string userName)
        {
            // Only the first Root whose UserName matches is emptied: its child nodes go, but the
            // element and its UserName attribute stay. The file is saved once, then the method
            // returns.
            var document = OpenFile(path);

            foreach (var element in document.Root.Elements())
            {
                try
                {
                    // An element without UserName throws NullReferenceException here; it is
                    // swallowed and the loop moves on to the next element.
                    if (element.Attribute(USERNAME).Value == userName)
                    {
                        element.RemoveNodes();
                        document.Save(path);
                        return;
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Close engine if main proccess is closed
        /// </summary>
        private static void CloseEngine()
        {
            // count only grows and is never reset, so the third check that finds no main process,
            // consecutive or not, triggers shutdown; with 500 ms sleeps that takes at least about
            // one second.
            int count = 0;
            while (true)
            {
                if (Process.GetProcessesByName("PCFAXRX").Length == 0)
                {
                    count++;
                    if (count > 2)
                    {

                        // END2 goes to the main process before cleanup; the return value is
                        // ignored, so shutdown continues even if the pipe is gone.
                        pipCom.WriteValue("END2");

                        // Same file that OpenFile and CreateDocument manage, under the
                        // machine-wide application data folder.
                        var path = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "PCFaxRx", "RunningDevice.xml");
                        // Removes this user's device entries so they do not outlive the engine.
                        DeleteAllDeviceInSpecifyUser(path, Environment.UserName);

                        // The job is cancelled before Environment.Exit; the return after Exit is
                        // never reached.
                        pcFaxjob.CancelStart();
                        BRLog.Log.Write("Engine closed");
                        Environment.Exit(0);
                        return;
                    }
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Initialize parameter from Client process  
        /// </summary>
        public static void FaxSettingInit()
        {
            // ReadOnly is cleared before the assignments below and left false; FaxDataHandler
            // later saves and restores its value around its own write.
            pcFaxjob.FaxSettingInfo().ReadOnly = false;
            pcFaxjob.FaxSettingInfo().ColorType = FaxColorType.Color;
            pcFaxjob.FaxSettingInfo().ClassType = FaxClassType.Class1;

            if (usbConnect)
            {
                // When both VID and PID start with "COM", a serial connection is used and its port
                // name comes from VID; otherwise both go to the job as USB ids.
                if (VID.StartsWith("COM") && PID.StartsWith("COM"))
                {
                    pcFaxjob.FaxSettingInfo().ConnectType = FaxConnectType.USB_COM;
                    pcFaxjob.FaxSettingInfo().ComName = VID;

                }
                else
                {
                    pcFaxjob.FaxSettingInfo().ConnectType = FaxConnectType.USB;
                    pcFaxjob.FaxSettingInfo().Vid = VID;
                    pcFaxjob.FaxSettingInfo().Pid = PID;
                }
            }
            else
            {
                // LAN uses the IP, node name and PC name from the arguments and a fixed port
                // number.
                pcFaxjob.FaxSettingInfo().ConnectType = FaxConnectType.LAN;
                pcFaxjob.FaxSettingInfo().IPAdress = ipAddress;
                pcFaxjob.FaxSettingInfo().NodeName = nodeName;
                pcFaxjob.FaxSettingInfo().PortName = 54923;
                pcFaxjob.FaxSettingInfo().PcName = pcName;
            }

            // These settings apply to both connection types and come from arguments 3 and 6 to 12.
            pcFaxjob.FaxSettingInfo().ModelName = modelName;
            pcFaxjob.FaxSettingInfo().FaxMethod = FaxMethodType.RX;
            pcFaxjob.FaxSettingInfo().FaxFileType = saveType;
            pcFaxjob.FaxSettingInfo().FaxRXFolder = saveFolder;
            pcFaxjob.FaxSettingInfo().PcfaxSettingDiaOKFlg = pcfaxSettingDiaOKFlg;
            pcFaxjob.FaxSettingInfo().PcfaxRecieveOFFFlg = pcfaxRecieveOFFFlg;
            pcFaxjob.FaxSettingInfo().SettingDlgApplyFlg = settingDiaApplyFlg;

            // IsClose runs on a foreground thread, so the process cannot end by itself while it
            // loops; it ends through Environment.Exit.
            var closeThread = new Thread(IsClose);
            closeThread.Start();

        }

        /// <summary>
        /// Close engine Monitor
        /// </summary>
        private static void IsClose()
        {
            while (true)
            {
                // Polls every 2 ms for as long as the process lives.
                Thread.Sleep(2);
                bool isExist = false;
                try
                {
                    // The three checks run in order, and each later check runs only while nothing
                    // has been found yet.
                    isExist = CloseAllEngineMutexIsExist();

                    if (!isExist)
                    {
                        isExist = CloseSingleEngineMutexIsExist();
                    }

                    if (!isExist)
                    {
                        isExist = CloseAllEngineGlobalMutexIsExist();
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                finally
                {
                    // When any of the mutexes is found, the job is cancelled if it exists and the
                    // process exits with code 0; nothing is written to the pipe on this path.
                    if (isExist)
                    {
                        if (pcFaxjob != null)
                        {
                            pcFaxjob.CancelStart();
                        }

                        BRLog.Log.Write("Engine closed");

                        Environment.Exit(0);
                    }
                }
            }
        }

        private static bool CloseSingleEngineMutexIsExist()
        {
            // Probes for a mutex named after this process's id, such as "BrCloseEngine_4120" for
            // id 4120, so the name targets this single engine instance.
            Mutex mutexCloseEngine = null;
            var isExist = false;
            try
            {
                mutexCloseEngine = Mutex.OpenExisting("BrCloseEngine_" + Process.GetCurrentProcess().Id);
                isExist = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
            finally
            {
                if (mutexCloseEngine != null)
                {
                    // The handle is only needed to prove the mutex exists, so it is released at
                    // once.
                    mutexCloseEngine.Dispose();
                }
            }

            return isExist;
        }

        /// <summary>
        /// This method is used to find whether SettingDiaOpend_GlobalMutex exists or not
        /// <remarks>
        /// If exists,the settings diaLog has been opened
        /// </remarks>
        /// </summary>
        private static bool CloseAllEngineGlobalMutexIsExist()
        {
            var isExist = false;
            try
            {
                // Only whether the open succeeds matters; the result is read as the settings
                // dialog being open, which also stops the engine.
                Mutex.OpenExisting("SettingDiaOpend");
                isExist = true;
            }

            catch (WaitHandleCannotBeOpenedException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }

            return isExist;
        }

        private static bool CloseAllEngineMutexIsExist()
        {
            Mutex mutexCloseEngine = null;
            var isExist = false;
            try
            {
                // This name carries no process id, so one mutex matches every engine that polls
                // for it.
                mutexCloseEngine = Mutex.OpenExisting("BrCloseEngine");
                isExist = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {

            }
            finally
            {
                if (mutexCloseEngine != null)
                {
                    mutexCloseEngine.Dispose();
                }
            }

            return isExist;
        }

        /// <summary>
        /// Register faxdata handler,work for hanndling fax job status
        /// </summary>
        private static void FaxDataHandler(object sender, FaxJobInfo info)
        {
            // Events without an ErrorMessage are ignored entirely: nothing is logged or sent.
            if (string.IsNullOrEmpty(info.ErrorMessage))
            {
                return;
            }

            // The code is the text after the first underscore; for example "A_4003" gives
            // errInfo[1] = "4003". Messages without an underscore can only match the START or 2006
            // branches.
            var errInfo = info.ErrorMessage.Split('_');
            var err = info.ErrorMessage;

            // Codes 2000, 3005 and 3006 always cancel the job, while 4000, 4003 and 4004 cancel
            // only depending on the dialog flags; in every matched branch err becomes the bare
            // code.
            if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 2000.ToString(CultureInfo.CurrentCulture))
            {
                pcFaxjob.CancelStart();
                err = 2000.ToString(CultureInfo.CurrentCulture);
            }

            else if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 3005.ToString(CultureInfo.CurrentCulture))
            {
                pcFaxjob.CancelStart();
                err = 3005.ToString(CultureInfo.CurrentCulture);
            }

            else if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 4000.ToString(CultureInfo.CurrentCulture))
            {
                // 4000 cancels only when argument 12 set settingDiaApplyFlg and argument 9 did not
                // set settingDiaOKApplyFlg.
                if (settingDiaApplyFlg && !settingDiaOKApplyFlg)
                {
                    pcFaxjob.CancelStart();
                }

                err = 4000.ToString(CultureInfo.CurrentCulture);
            }
            else if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 4003.ToString(CultureInfo.CurrentCulture))
            {
                // 4003 and 4004 cancel whenever settingDiaApplyFlg is set, regardless of the OK
                // flag.
                if (settingDiaApplyFlg)
                {
                    pcFaxjob.CancelStart();
                }

                err = 4003.ToString(CultureInfo.CurrentCulture);
            }
            else if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 4004.ToString(CultureInfo.CurrentCulture))
            {
                if (settingDiaApplyFlg)
                {
                    pcFaxjob.CancelStart();
                }

                err = 4004.ToString(CultureInfo.CurrentCulture);
            }
            else if (errInfo != null && errInfo.Length > 1 && errInfo[1] == 3006.ToString(CultureInfo.CurrentCulture))
            {
                pcFaxjob.CancelStart();
                err = 3006.ToString(CultureInfo.CurrentCulture);
            }
            else if (errInfo != null && errInfo.Length > 1)
            {
                // Any other underscored code also cancels the job, and only the bare code is sent
                // onward.
                pcFaxjob.CancelStart();
                err = errInfo[1];
            }
            else if (errInfo.Length == 1 && info.ErrorMessage == "START")
            {
                #region Check save folder
                // START checks the save folder before reception goes on; a non-empty SaveFolder in
                // UserSetting.xml replaces the folder given on the command line.
                var isCorrectFolderPath = true;
                var settingFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"PCFaxRx");
                var settingFile = Path.Combine(settingFolder, "UserSetting.xml");
                var tempSaveFolder = ReadSavePath(settingFile);

                if (!string.IsNullOrEmpty(tempSaveFolder))
                {
                    saveFolder = tempSaveFolder;

                    // ReadOnly is saved, cleared for the folder write and then restored, so the
                    // previous value returns afterwards.
                    var readOnlyFlag = pcFaxjob.FaxSettingInfo().ReadOnly;
                    pcFaxjob.FaxSettingInfo().ReadOnly = false;
                    pcFaxjob.FaxSettingInfo().FaxRXFolder = tempSaveFolder;
                    pcFaxjob.FaxSettingInfo().ReadOnly = readOnlyFlag;
                }

                // Checks run in this order: create the folder, test writing, test free space. The
                // first failure cancels and sets err to 3006, 3005 or 3007; if all pass, err stays
                // "START".
                if (!Directory.Exists(saveFolder))
                {
                    isCorrectFolderPath = CreateDirectorySucceed(saveFolder);
                }

                if (!isCorrectFolderPath)
                {
                    pcFaxjob.CancelStart();
                    err = 3006.ToString(CultureInfo.CurrentCulture);
                    // ERR3006 : Failed to create save folder
                }
                else
                {
                    if (!IsWriteAccess(saveFolder))
                    {
                        pcFaxjob.CancelStart();
                        err = 3005.ToString(CultureInfo.CurrentCulture);
                    }
                    else
                    {
                        if (!IsPartitionFree(saveFolder))
                        {
                            pcFaxjob.CancelStart();
                            err = 3007.ToString(CultureInfo.CurrentCulture);
                            // ERR3007 : not enough hard disk space
                        }
                    }
                }
                #endregion
            }
            else if (errInfo.Length == 1 && info.ErrorMessage == 2006.ToString(CultureInfo.CurrentCulture))
            {
                // A bare "2006" message cancels the job and is sent as is.
                pcFaxjob.CancelStart();
                err = 2006.ToString(CultureInfo.CurrentCulture);
            }

            // Messages matching no branch, such as "END", reach here unchanged; every non-empty
            // message is logged and sent.
            WriteErrorMsg(err, info);

            // SendMessage2UI exits the process on a failed write, so the follow-up lines below run
            // only after a successful send.
            SendMessage2UI(pipCom, err);

            // Some codes are followed by extra lines: END by the full receive details, 4000 by the
            // sender, 4003 by the printer IP for LAN only, and 2016 by the PC name.
            if (err == "END")
            {
                ReceiveEnd(pipCom, info);
            }
            else if (err == 4000.ToString(CultureInfo.CurrentCulture))
            {
                var senderName = string.Empty;

                // The station name is preferred over the fax number; if both are empty, an empty
                // line is still sent, so the reader always gets one line.
                if (!string.IsNullOrEmpty(info.RXStationIdName))
                {
                    senderName = info.RXStationIdName;
                }
                else if (!string.IsNullOrEmpty(info.RXStationIdFaxNum))
                {
                    senderName = info.RXStationIdFaxNum;
                }
                SendMessage2UI(pipCom, senderName);
            }
            else if (err == "4003")
            {
                if (!usbConnect)
                {
                    SendMessage2UI(pipCom, pcFaxjob.FaxSettingInfo().IPAdress);
                }
            }
            else if (err == 2016.ToString(CultureInfo.CurrentCulture))
            {
                SendMessage2UI(pipCom, pcFaxjob.FaxSettingInfo().PcName);
            }
        }

        /// <summary>
        /// Write log for error
        /// </summary>
        /// <param name="errorMessage">the current error message</param>
        public static void WriteErrorMsg(string errorMessage, FaxJobInfo info)
        {
            // An empty code writes nothing to the log.
            if (errorMessage == string.Empty)
            {
                return;
            }

            var pre = string.Empty;


            #region error message
            // The first switch only picks description text; the second one decides what gets
            // logged.
            switch (errorMessage)
            {
                case "2006":
                    {
                        pre = "The Printer is not responding";
                        break;
                    }
                case "2015":
                    {
                        pre = "USB PCFAX Receive is working";
                        break;
                    }
                case "2033":
                    {
                        pre = "Failed in saving fax in local PC";
                        break;
                    }
                case "2021":
                    {
                        pre = "The MFC-BOX connect of Rocket model is failed";
                        break;
                    }
                case "2017":
                    {
                        pre = "Paging is ON";
                        break;
                    }
                case "2018":
                    {
                        pre = "FAX Storage is ON";
                        break;
                    }
                case "3005":
                    {
                        pre = "Failed in saving fax";
                        break;
                    }
                case "3006":
                    {
                        pre = "Failed in creating save folder";
                        break;
                    }
                case "3007":
                    {
                        pre = "Not enough free hard disk space";
                        break;
                    }
                case "2022":
                    {
                        pre = "FAX to Cloud is ON";
                        break;
                    }
                case "2023":
                    {
                        pre = "FAX Forward is ON";
                        break;
                    }
                case "2024":
                    {
                        pre = "Printer is in use";
                        break;
                    }
                case "2025":
                    {
                        pre = "Using by another PC";
                        break;
                    }
                case "2026":
                    {
                        pre = "Fax is remained in the printer";
                        break;
                    }
                case "2020":
                case "2027":
                    {
                        pre = "Setting Lock is ON";
                        break;
                    }
                case "2028":
                case "2019":
                    {
                        pre = "Secure Function Lock is ON";
                        break;
                    }
                case "2031":
                    {
                        pre = "Can not connect to the printer/The printer is OFF";
                        break;
                    }
                case "2032":
                    {
                        pre = "Remote setup is running";
                        break;
                    }
                case "2034":
                    {
                        pre = "Failed in saving fax at save folder";
                        break;
                    }
                case "1001":
                    {
                        pre = "The IP of printer is not correct";
                        break;
                    }
                case "1003":
                    {
                        pre = "Save folder path is not right";
                        break;
                    }
                // Illegal value is received.
                default:
                    {
                        // An unknown code gets the generic text only when the log's expected and
                        // received values differ or are both empty; otherwise pre stays empty.
                        if ((BRLog.Log.expectValue != BRLog.Log.recvValue) || ((BRLog.Log.expectValue == string.Empty) && (BRLog.Log.recvValue == string.Empty)))
                        {
                            pre = "The received value from printer is not expected";
                        }

                        break;
                    }
            }

            #endregion //error message

            #region write log for  error
            // 4000 logs nothing, and 4003 and 4004 log success unless the last log line began with
            // "End connect". Other unnamed codes log "Error_" plus code, a tab and the
            // description, such as "Error_3007" followed by "Not enough free hard disk space".
            switch (errorMessage)
            {
                case "4000":
                    {
                        break;
                    }
                case "4003":
                    {
                        if (BRLog.Log.preLog.StartsWith("End connect"))
                        {
                            break;
                        }

                        BRLog.Log.Write("Set PC fax receive on success and wait ring");
                        break;
                    }
                case "4004":
                    {
                        if (BRLog.Log.preLog.StartsWith("End connect"))
                        {
                            break;
                        }

                        BRLog.Log.Write("Set PC fax receive off success");
                        break;
                    }
                case "START":
                    {
                        BRLog.Log.Write("Start fax receive");
                        break;
                    }
                case "END":
                    {
                        // The page count is logged here before ReceiveEnd sends it and resets it.
                        BRLog.Log.Write("PageCount: " + info.RXFinishPageCount);
                        BRLog.Log.Write("End receving fax data");
                        BRLog.Log.Write("End fax receive");
                        BRLog.Log.Write("Wait ring");
                        break;
                    }
                default:
                    {
                        BRLog.Log.Write("Error_" + errorMessage + "\t" + pre);
                        break;
                    }
            }
            #endregion
        }

        /// <summary>
        /// Read savepath from xml
        /// </summary>
        public static string ReadSavePath(string path)
        {
            var rs = string.Empty;

            var xd = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during Load.
            xd.XmlResolver = null;

            try
            {
                // Returns null for a missing or unreadable file and an empty string when the User
                // element is absent; the START branch treats both as no override.
                if (!File.Exists(path))
                {
                    return null;
                }

                xd.Load(path);
                // Expects a UserSetting root with Share and User elements, and reads the folder
                // from User's SaveFolder attribute.
                var share = (XmlElement)xd.SelectSingleNode("UserSetting/Share/User");
                if (share != null)
                {
                    // GetAttribute returns an empty string for a missing attribute, so rs is then
                    // empty.
                    if (share.GetAttribute("SaveFolder") != null)
                    {
                        rs = share.GetAttribute("SaveFolder");
                    }
                }

                return rs;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// PCFaxjobinfo handler of receive end
        /// </summary>
        private static void ReceiveEnd(PipeClient pipe, FaxJobInfo info)
        {

            // Sends a fixed sequence of lines after END, and only their order tells them apart:
            // date and time, from info, sender, file name, page count, RXPdfInt, byte count,
            // resolutions, save folder.
            SendMessage2UI(pipe, info.RXDatatime);
            SendMessage2UI(pipe, info.RXFromInfo);
            // The sender is the station name, else the station fax number, else RecevieName, so
            // exactly one sender line is always sent.
            if (!string.IsNullOrEmpty(info.RXStationIdName))
            {
                SendMessage2UI(pipe, info.RXStationIdName);
            }
            else if (!string.IsNullOrEmpty(info.RXStationIdFaxNum))
            {
                SendMessage2UI(pipe, info.RXStationIdFaxNum);
            }
            else
            {
                SendMessage2UI(pipe, info.RecevieName);
            }

            SendMessage2UI(pipe, info.RXFileName);
            SendMessage2UI(pipe, info.RXFinishPageCount.ToString());
            // The count is zeroed on the info object once it has been sent.
            info.RXFinishPageCount = 0;

            if (string.IsNullOrEmpty(info.RXPdfInt.ToString()))
            {
                info.RXPdfInt = 0;
            }
            SendMessage2UI(pipe, info.RXPdfInt.ToString());
            SendMessage2UI(pipe, info.RXFinishByte.ToString());

            var reso = string.Empty;
            // Each resolution is followed by a comma, so 200 and 400 give "200,400,", and an empty
            // list sends an empty line.
            foreach (var r in info.ListReslution)
            {
                reso += r + ",";
            }
            SendMessage2UI(pipe, reso);
            // Reads the folder from the job settings, so any UserSetting.xml override applied at
            // START is what gets reported.
            SendMessage2UI(pipe, pcFaxjob.FaxSettingInfo().FaxRXFolder);
        }

        /// <summary>
        /// Send message to MainProcess using pipe 
        /// </summary>
        private static void SendMessage2UI(PipeClient pipe, string msg)
        {
            // A failed write is taken to mean the main process is gone: the job is cancelled if it
            // exists and the process exits with code 0, so callers never see a failure.
            if (!pipe.WriteValue(msg))
            {
                if (pcFaxjob != null)
                {
                    pcFaxjob.CancelStart();
                }

                BRLog.Log.Write("Engine closed");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Judge whether there is 10M free space of target disk
        /// </summary>
        /// <param name="path">Path of Target disk</param>
        private static bool IsPartitionFree(string path)
        {
            try
            {
                // Free bytes are converted to MiB; 8,388,608 bytes is 8 MiB, below 10, so the
                // result is false. Any exception from DriveInfo is swallowed and counts as enough
                // space.
                if (new DriveInfo(path).AvailableFreeSpace / (1024.0 * 1024.0) < 10)
                {
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Create folder
        /// </summary>
        /// <param name="path">Path of folder</param>
        private static bool CreateDirectorySucceed(string path)
        {
            try
            {
                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Judge whether target folder is writable
        /// </summary>
        /// <param name="path">Path of target file</param>
        private static bool IsWriteAccess(string path)
        {
            try
            {
                // Write access is probed by creating temp.tmp and closing it at once; a failure to
                // create it means the folder is not writable.
                using (File.Create(Path.Combine(path, "temp.tmp")))
                {
                }

                try
                {
                    File.Delete(Path.Combine(saveFolder, "temp.tmp"));
                }
                catch
                {
                    // If deleting the probe fails, Everyone is granted delete rights on it and the
                    // delete is retried; only a second failure returns false.
                    var account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    AddFileSecurity(Path.Combine(saveFolder, "temp.tmp"), account, FileSystemRights.Delete,
                        AccessControlType.Allow); // update file security
                    try
                    {
                        File.Delete(Path.Combine(saveFolder, "temp.tmp"));
                    }
                    catch
                    {
                        return false;
                    }

                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Update Access Control List for target file
        /// </summary>
        /// <param name="fileName">Name of target file </param>
        /// <param name="account">System account</param>
        /// <param name="rights">File Rights</param>
        /// <param name="controlType">File control</param>
        private static void AddFileSecurity(
            string fileName,
            SecurityIdentifier account,
            FileSystemRights rights,
            AccessControlType controlType)
        {
            // A missing file is left alone, and nothing is reported.
            if (!File.Exists(fileName))
            {
                return;
            }

            // Reads the current rules, adds the new one and writes them back, so existing rules on
            // the file remain.
            FileSecurity fSecurity = File.GetAccessControl(fileName);

            fSecurity.AddAccessRule(
                new FileSystemAccessRule(account, rights, controlType));

            File.SetAccessControl(fileName, fSecurity);
        }
    }
}
