/*
 * Holds the renderer's shared constants and a few mutable static values. These are install paths
 * built from the system drive, the process names and registry keys used to find Office
 * applications, numeric result codes, REST paths, print-option codes, and timings that are mostly
 * in milliseconds. Every path field is built by concatenating DIR_LOC, so it relies on static
 * fields being initialized in textual order, and DIR_LOC is the first one. The nested classes that
 * read DIR_LOC trigger Global's static initialization on first access, so the value is always set
 * before they use it. Derived paths are computed once, and assigning a new DIR_LOC later does not
 * update them.
 */
using System;
using System.Linq;

namespace iPrntRenderer
{
    public class Global
    {

        #region CLS_COMPLIANT_TO_ALL_PLATFORMS
        /// <summary>
        /// Takes the drive letter from the system directory and appends the service folder. For
        /// C:\Windows\system32, Split(':')[0] gives "C", so DIR_LOC becomes C:\NDPS\Renderer\.
        /// serviceFilesFolder is a const, so it is usable here even though it is declared below.
        /// </summary>
        public static string DIR_LOC = Environment.SystemDirectory.Split(':')[0] + ":" + serviceFilesFolder;
        /// <summary>
        /// Uses the same drive-letter derivation as DIR_LOC but stops at the parent folder, giving
        /// C:\NDPS\ on a C: system drive.
        /// </summary>
        public static string ndpsFolder = Environment.SystemDirectory.Split(':')[0] + @":\NDPS\";
        public const string serviceFilesFolder = "\\NDPS\\Renderer\\";
        /// <summary>
        /// These subfolder names end in a backslash so a file name can be appended directly after
        /// DIR_LOC plus the folder.
        /// </summary>
        public const string certDir = @"Certificates\";
        public const string logDir = @"log\";
        public const string confDir = @"conf\";
        public const string dbDir = @"db\";
        public const string jobsDir = @"jobs\";
        public const string driversDir = @"drivers\";
        /// <summary>
        /// Unlike the folder names above, this relative path has no trailing backslash, so a
        /// separator must be added before a file name.
        /// </summary>
        public const string printersSpoolDir = @"spool\PRINTERS";

        /// <summary>
        /// Evaluated once during type initialization, after DIR_LOC, giving the jobs folder plus a
        /// fixed file name.
        /// </summary>
        public static string defaultPrinterFileName = DIR_LOC + @"jobs\iPrintRenderer.ps";
        /// <summary>
        /// confFileName is a const declared further down, so it is already available when this
        /// initializer runs; the result is DIR_LOC + conf\ + confFileName.
        /// </summary>
        public static string appConfigFile = DIR_LOC + @"conf\" + confFileName;

        /// <summary>
        /// Fixed at type initialization like the other DIR_LOC-based paths; on a C: system drive it
        /// resolves under C:\NDPS\Renderer\log\.
        /// </summary>
        public static string printerlogsFileName = DIR_LOC + @"log\printerLogs.csv";
        public const string confFileName = "iPrintRenderer.conf";
        public const string DefaultConfigFileName = "renderer.log4net";
        public const string serviceLogFileName = "Service.log";
        public const string watchDogServiceLogFileName = "MonitorService.log";

        //watch dog for rendering service
        public const string WatchDogServiceName = "iPrntRendMonitorSrv";

        public const string WatchDogServiceDisplayName = "iPrint Renderer Monitor Service";
        public const string WatchDogServiceDescription = "iPrint Renderer Monitor Service";
        /// <summary>
        /// Millisecond value, the same unit used by the wait constants in TimeConsts.
        /// </summary>
        public const int WATCH_DOG_CHECK_WAIT = 60 * 1000;  //1 minute
        #endregion

        #region Engine specific data
        //Reference :
        //https://msdn.microsoft.com/en-us/library/ee844842.aspx
        //https://msdn.microsoft.com/en-us/library/bb721992.aspx
        //https://msdn.microsoft.com/en-us/library/ff198037.aspx

        public const String PRINT_SPOOLER_SERVICE = "spooler";

        /// <summary>
        /// Process names without the .exe extension. shutdownApplication in MSExcel and
        /// MSPowerPoint passes them to SystemUtil.KillProcess after Quit, so they must match the
        /// running executable's process name.
        /// </summary>
        public const string MSEXCEL_PROCESS_NAME = "EXCEL";
        public const string MSWORD_PROCESS_NAME = "WINWORD";
        public const string ACROBAT_PROCESS_NAME = "Acrobat";
        public const string MSPOWERPOINT_PROCESS_NAME = "POWERPNT";

        /// <summary>
        /// Subkeys under App Paths. isAppValid in the Office wrappers opens the same paths under
        /// HKEY_LOCAL_MACHINE and treats an existing key as meaning the application is installed.
        /// </summary>
        public const string MSWORD_REGKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe";
        public const string MSEXCEL_REGKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
        public const string MSPOWERPOINT_REGKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\powerpnt.exe";

        public static string RenderingService = "iPrint Rendering Service";
        public static string RenderingServiceName = "iPrntRendSrv";

        #endregion

        /// <summary>
        /// Codes are grouped into numeric ranges by subsystem. renderDoc and convertTopdf return
        /// SUCCESS_OK (0) or a code from the converter range below.
        /// </summary>
        public class GlobalErrors
        {
            /*
             * No need to change the following set of Error codes, since they will be in reply of Server's response.
             * Please find Server's list of error codes as in "iPrint. API CloudServer_Renderer-mngmt v4.0.pdf" from Page17
             */
            public const int SUCCESS_OK = 0;
            public const int NO_JOB_AT_SERVER = 61;
            public const int JOB_MANAGER_UNKNOWN_JOB = 64;

            public const int GENERIC_ERROR = 5000;
            public const int RENDERER_INVALID_AUTH_KEY = 5001;
            public const int RENDERER_REGISTERATION_FAILED_AT_SERVER = 5002;
            public const int RENDERER_INVALID_RENDERER_ID_AT_SERVER = 5003;
            public const int RENDERER_UNREGISTERATION_FAILED_AT_SERVER = 5004;
            public const int RENDERER_STATE_CHANGE_FAILED_AT_SERVER = 5005;
            public const int SERVICE_ALREADY_CONFIGURED = 5009;
            public const int RENDERER_ALREADY_REGISTERED = 5012;
            public const int RENDERER_REGISTERATION_FAILED_PERS_UPDATE = 5013;
            public const int RENDERER_REGISTERATION_CONFIG_FAILED = 5014;
            public const int RENDERER_UNREGISTERATION_FAILED_PERS_UPDATE = 5015;
            public const int RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS = 5016;
            public const int RENDERER_NO_MOBILE_SERVER_REGISTERED = 5020;
            public const int RENDERER_PRINTER_INFO_RETRIEVE_FAILURE = 5021;
            public const int RENDERER_SET_FORMATS_CONFIGURATION_FAILURE = 5022;
            public const int RENDERER_UPDATE_FAILED_INVALID_ADDRESS = 5023;
            public const int UNCONSTRUCTUED_RENDERER = 2010;

            // Errors codes for Document Converter (3000-3999).
            public const int CONVERTER_GENERIC_ERROR = 3000;
            /// <summary>
            /// renderDoc returns this when Open throws or yields null. convertTopdf returns it for
            /// any failure at all, including save and export.
            /// </summary>
            public const int CONVERTER_JOBFILE_OPEN_ERROR = 3001;
            public const int CONVERTER_RENDERING_ERROR = 3002;
            public const int CONVERTER_OUTPUTFILE_WRITE_ERROR = 3003;
            /// <summary>
            /// Recorded when the printer settings, page range or page setup cannot be applied;
            /// rendering still goes ahead after it is set.
            /// </summary>
            public const int CONVERTER_PRINTING_OPTIONS_ERROR = 3004;
            /// <summary>
            /// Signals a failure to retry later, unlike CONVERTER_RENDERING_ERROR, which is final.
            /// Both renderers return it for COM exceptions, and MSPowerPoint also returns it for a
            /// failed print notification.
            /// </summary>
            public const int CONVERTER_RENDERING_ERROR_RETRY = 3005;

            // Printer Operation Errors codes (4000-4999).
            public const int PRINTER_OP_OPEN_FAILED = 4001;
            public const int PRINTER_OP_SET_FAILED = 4002;

            // server errors
            public const int SERVER_BADREQUEST = 400;
            /// <summary>
            /// SERVER_BADREQUEST through SERVICEUNAVAILABLE reuse the matching HTTP status numbers.
            /// </summary>
            public const int SERVER_NOTFOUND = 404;
            public const int INTERNAL_SERVER_ERROR = 500;
            public const int SERVICEUNAVAILABLE = 503;

            // Windows Printer Errors codes (6000-6999).
            public const int PRINTER_GENERIC_ERROR = 6000;
            public const int PRINTER_DEFAULT_SET_FAILED = 6001;
            public const int PRINTER_SPOOLER_RST_FAILED = 6002;
            public const int PRINTER_INSTALL_FAILED = 6003;
            public const int PRINTER_UNINSTALL_FAILED = 6004;
            public const int PRINTER_ADD_PORT_FAILED = 6005;
            public const int PRINTER_REMOVE_PORT_FAILED = 6006;
            public const int PRINTER_NOT_INSTALLED = 6007;
            public const int PRINTER_ADD_TCPMONPORT_FAILED = 6008;
            public const int PRINTER_INSTALL_SEND_STATUS_FAILURE = 6009;
            public const int PRINTER_NOTFICATION_ERROR = 6010;
            public const int PRINTER_HANDLE_NULL = 6011;
            public const int PRINTER_WAIT_TIMEOUT = 6012;

            // Renderer Service Errors codes (7000-7999).
            public const int SERVICE_RST_FAILED = 7000;
            public const int SERVICE_NOT_RUNNING = 7001;
            public const int SERVICE_ALREADY_RUNNING = 7002;
            public const int SERVICE_STOP_FAILED = 7003;
            public const int SERVICE_START_FAILED = 7004;

            // Service Registration related Errors codes (8000-8999).
            // Generic Errors codes (Rendering Service+ Spooler Service + many other.
            public const int SERVICE_REGISTRATION_GENERIC_ERROR = 8000;
            public const int SERVICE_REGISTRATION_AUTHENTICATION_FAILED = 8001;
            public const int SERVICE_NOT_FOUND = 8002;
            public const int SERVICE_REGISTRATION_ACCESS_DENIED = 8003;
            public const int SERVICE_REGISTRATION_USERNAME_NULL = 8004;
            public const int SERVICE_REGISTRATION_PASSWORD_NULL = 8005;
            public const int SERVICE_REGISTRATION_USERNAME_INTERRUPTED = 8006;
            public const int SERVICE_REGISTRATION_PASSWORD_INTERRUPTED = 8007;
            public const int SERVICE_REGISTRATION_CREDENTIALS_NULL = 8008;

            // Application Errors codes (9000’s).
            public const int APP_GENERIC_ERROR = 9000;
            public const int APP_OFFICE_NOT_INSTALLED = 9001;
            public const int APP_OFFICE_UNSUPPORTED_VERSION = 9002;
            public const int APP_ACROBAT_NOT_INSTALLED = 9003;
            public const int APP_ACROBAT_UNSUPPORTED_VERSION = 9004;
            public const int APP_BUSY = 9005;
            public const int APP_OFFICE_WORD_NOT_INSTALLED = 9006;
            public const int APP_OFFICE_EXCEL_NOT_INSTALLED = 9007;
            public const int APP_OFFICE_PPT_NOT_INSTALLED = 9008;
            public const int APP_OFFICE_XPS_NOT_INSTALLED = 9009;
            public const int APP_PDFTOOL_INVALID_LICENSE = 9010;
            public const int APP_PDFTOOL_NOT_INSTALLED = 9011;

            // User Account Error code (10,000 - 10999).
            public const int USER_ACCOUNT_GENERIC_ERROR = 10000;
            public const int USER_ACCOUNT_RIGHTS_MISSING = 10001;
            public const int USER_ACCOUNT_ACCESS_FAILED = 10002;
            public const int USER_ACCOUNT_RIGHTS_ASSIGNING_FAILED = 10003;
            public const int USER_ACCOUNT_RIGHTS_ASSIGNING_REJECTED = 10004;
            public const int USER_ACCOUNT_ADMIN_RIGHTS_MISSING = 10005;

            // Crpto related Error code (11,000 - 11999).
            public const int CRYPTO_GENERIC_ERROR = 11000;
            public const int CRYPTO_ENCRYPTION_ERROR = 11001;
            public const int CRYPTO_DECRYPTION_ERROR = 11002;

            // Renderer Service Errors codes (12,000 + 12999).
            public const int SPOOLER_ERROR = 12000;

            // Flle Errors code (13,000 + 13999).
            public const int FILE_GENERIC__ERROR = 13000;
            public const int FILE_NOT_FOUND_ERROR = 13001;

            // Configuration Errors code (14,000 + 14999).
            public const int CONFIG_ERROR = 14000;
            public const int NO_DRIVER_CHANGE = 14001;

        }



        //REST web API consts
        public class RestConsts
        {
            /// <summary>
            /// Static and not const, so the value can be reassigned at run time.
            /// </summary>
            public static string CERTTITLE = "Certificate Info";
            /// <summary>
            /// Scheme prefix with its separator included, for building request URLs.
            /// </summary>
            public const string HTTP = "https://";
            public const string JOBURI = "/iprint/renderer/job/joburi";
            /// <summary>
            /// Paths that end in a slash let whatever is concatenated after them start a new path
            /// segment.
            /// </summary>
            public const string JOBFILES = "/iprint/renderer/job/jobfiles/";
            public const string JOBUPLOAD = "/iprint/renderer/job/upload/";
            public const string JOBSTATUS = "/iprint/renderer/job/jobstatus/";
            public const string JOBSTATE = "/state/";
            /// <summary>
            /// REGISTER, UNREGISTER and UPDATE_RENDERER share one path, so the path alone does not
            /// tell these operations apart.
            /// </summary>
            public const string REGISTER = "/iprint/renderer";
            public const string UNREGISTER = "/iprint/renderer";
            /// <summary>
            /// Carries its operation in a query string on the same base path as REGISTER.
            /// </summary>
            public const string PULSE = "/iprint/renderer?op=heartbeat";
            public const string UPDATE_RENDERER = "/iprint/renderer";
            /// <summary>
            /// PRINTER_AGENTS and PRINTER_STATUS are the same path.
            /// </summary>
            public const string PRINTER_AGENTS = "/iprint/renderers/printers";
            public const string PRINTER_STATUS = "/iprint/renderers/printers";
            public const string PRINTER_DISABLE_ACK = "/iprint/renderers/printer?op=disable_ack";
            public const string PRINTER_ENABLE_ACK = "/iprint/renderers/printer?op=enable_ack";
            /// <summary>
            /// Suffix appended to a name to form a certificate file name.
            /// </summary>
            public const string CERTNAME = "_cert.cer";
            public const string REST_GET = "GET";
            public const string REST_PUT = "PUT";
            public const string REST_POST = "POST";
            public const string REST_DELETE = "DELETE";

        }

        #region Renderer Specific Consts
        public class RendererConsts
        {
            public const string RENDERER_VERSION = "5.3.1";
            public const string RENDERER_INFO = "iPrint Windows Renderer";
            public const string RENDERER_TITLE = "QuabeVex iPrint Renderer";
            /// <summary>
            /// Verbatim string, so each doubled backslash stays as two characters in the value.
            /// </summary>
            public const string RENDERER_REGISTRY_KEY = @"Software\\Novell iPrint Renderer\\";
            /// <summary>
            /// Static rather than const because it concatenates DIR_LOC; reading it first runs
            /// Global's static initializer, so DIR_LOC is already set.
            /// </summary>
            public static string RENDERER_DB = DIR_LOC + @"db\rendererDB.xml";
            public static string RENDERER_DRIVERS_DB = DIR_LOC + @"db\rendererDriversDB.xml";
        }
        #endregion

        #region Renderer Port Specific Consts
        /// <summary>
        /// Registry subkey path without a hive prefix; the hive is chosen by whoever opens it.
        /// </summary>
        public static string printPort = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports";

        // direct the port names to these ports, if they are already used for NIP or similar usage.
        public static string DUMMY_PORT = @"0.0.0.0";
        #endregion

        /// <summary>
        /// Unlike iPrintClientMain, this value includes the HKEY_LOCAL_MACHINE root, the full-name
        /// form that Registry.GetValue takes.
        /// </summary>
        public static string iPrintClient = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell-iPrint";
        public static string iPrintClientVersion = @"Current Version";
        public static string iPrintClientMain = @"SOFTWARE\Novell-iPrint";

        #region Constants to control job acquiring in order to avoid ddos effect
        // a number which denotes how many jobs to pull every new-job-arrival notification.
        public const int JOB_PULL_LIMIT = 2;
        #endregion

        #region 1.0 changes
        /// <summary>
        /// These three are counts of failures or attempts, not times.
        /// </summary>
        public const int JOB_CONTINUOUS_FAILURE_COUNT = 3;
        public const int MAX_SUBMIT_RETRY_COUNT = 5;
        public const int MAX_CONVERSION_RETRY_COUNT = 1;

        public static string iPrintClientPDFTools = @"SOFTWARE\PDF Tools AG";
        public static string PDFToolLicenseKey = "YOUR-PDFTOOLS-LICENSE-KEY";

        // applications which will help out in converting the input job files to print-able format
        public enum AppType { NONE, MSWORD, MSEXCEL, MSPPT, MSXPS, ACROBAT, PDFTOOL };
        #endregion

        #region Port specific
        /// <summary>
        /// Prefix text used for renderer port names.
        /// </summary>
        public static string PORT_ABBREVATION = @"REND_";
        #endregion

        #region Encryption & Decryption Specific
        //Encryption & Decryption Data
        public static string defaultRestServerPort = "8443";
        /// <summary>
        /// Both ports are kept as strings so they can be concatenated into a URL without
        /// conversion.
        /// </summary>
        public static string defaultRestServerPortNonSecure = "8080";
        public static string DEFAULT_SSL_CERTIFICATE_PASSWORD = "changeit";
        #endregion

        /// <summary>
        /// Has a space on each side, for joining a label to its value.
        /// </summary>
        public static String colon = @" : ";
        /// <summary>
        /// A single comma used as the field separator for CSV output.
        /// </summary>
        public static String csvSeparator = @",";

        public static string testPrintDirectory = "testPrintFiles";

        /// <summary>
        /// Public mutable int starting at 0, so any code can change it at run time.
        /// </summary>
        public static int VERSION_INSTALLED_OLDER_THAN_2_0 = 0;

        /// <summary>
        /// Every option code starts at 1, so 0 matches none of them. MSExcel compares orientation
        /// with LANDSCAPE only, so any other value, including 0, prints portrait.
        /// </summary>
        public class OptionsConsts
        {
            // duplex consts
            public const int NO_DUPLEX = 1;
            public const int DUPLEX_FLIP_OVER = 2;
            public const int DUPLEX_FLIP_UP = 3;

            // color consts
            public const int GREYSCALE = 1;
            public const int COLOR = 2;

            // orientation consts
            public const int PORTRAIT = 1;
            public const int LANDSCAPE = 2;

            // paper size
            public class paperSize
            {
                /// <summary>
                /// These short values follow the System.Drawing.Printing.PaperKind numbering, where
                /// A4 is 9 and Letter is 1; Excel's XlPaperSize uses the same numbers.
                /// </summary>
                public const short LETTER = 1;  //LETTER
                public const short TABLOID = 3; //TABLOID
                public const short LEGAL = 5;   //LEGAL
                public const short A3 = 8;  //A3
                public const short A4 = 9;  //A4
                public const short A5 = 11;  //A5
                public const short B4 = 12;  //B4
                public const short B5 = 13;  //B5
            }

            // page range constants
            public const string PAGERANGE_ALL = "all";
        }

        /// <summary>
        /// All values are milliseconds except the retry counts and
        /// serverCertificateExpiryGracetime. For example, SERVICE_RESET_WAIT is 2 * 60 * 1000 + 20
        /// * 1000 = 140000 ms, which is 2 minutes 20 seconds, and CONV_START_WAIT is 300000 ms.
        /// </summary>
        public class TimeConsts
        {
            // 1. Hear Beat
            public const int HEARTBEAT_WAIT = 20 * 1000;

            // 2. threads sleep
            public const int JOBMGR_WAIT = 2 * 1000;

            // 3. converter
            public const int CONVERTER_WAIT = 1 * 1000;     // 1000 milliseconds or 1 second
            public const int CONVERTER_RETRY = 500;     // 500 milliseconds or .5 second

            // 4. Service Reset severely do
            public const int SERVICE_RESET_WAIT = 2 * 60 * 1000 + 20 * 1000;

            // 5. UNINSTALLER manage
            public const int UNINSTALLER_WAIT = 90 * 1000;
            /// <summary>
            /// A 5000 ms step added to a timeout on each extension.
            /// </summary>
            public const int UNINSTALLER_TIMEOUT_ICREMENT = (5 * 1000); //5sec

            // 6. Auto-registration, do not modidfy ever the following consts.
            public const int APP_STOP_WAIT = 10 * 1000;      // 10 seconds

            // 7. conversion engine they can be modified a bit.
            public const int CONV_START_WAIT = 5 * 60 * 1000;      // 5 minutes (was 2 minutes)
            public const int APP_START_WAIT = 2 * 60 * 1000;      // 2 minutes
            public const int CONV_FINISH_WAIT = 2 * 60 * 1000;      // 2 minutes (was 1 minutes)
            /// <summary>
            /// 2 * 10 * 60 * 1000 = 1200000 ms, which is 20 minutes in total.
            /// </summary>
            public const int CONV_FINAL_FINISH_WAIT = 2 * 10 * 60 * 1000;     // 10 * 2 minutes (was 30 minutes)
            /// <summary>
            /// A count of 120 attempts, not a duration.
            /// </summary>
            public const int MAX_RETRY = 2 * 60;              //2 hours (rendering retry is every minute)


            /// <summary>
            /// 130000 ms, which is 10 seconds longer than the 120000 ms of CONV_FINISH_WAIT.
            /// </summary>
            public const int THREADS_WAIT_TIMEOUT = 130 * 1000;    // 130 seconds
            public const int WEBCLIENT_TIMEOUT = 10 * 60 * 1000;    // 10 minutes 
            public const int DRIVERS_PRINTERS_TIMEOUT = 20 * 60 * 1000;     //20 minutes
            public const int DRIVER_INSTALL_TIMEOUT = 7 * 60 * 1000;   // 7 minutes 
            public const int SPOOLER_RESTART_WAIT_TIME = 15 * 1000;    // 15 seconds

            // serverCertificateExpiryGracetime is StartDate - GraceTime <= Today <= EndDate
            public static int serverCertificateExpiryGracetime = 30;

            // 8. file operations, 5 seconds for 15 files located in different folders
            public const int FILE_MOVE_WAIT = 1 * 1000;
            /// <summary>
            /// Five attempts spaced FILE_MOVE_WAIT apart give 5 × 1000 = 5000 ms at most per file.
            /// </summary>
            public const int FILE_MOVE_MAX_RETRY = 5;

            // 9. printer notification, causes to wait for actively printing a file from a file via processor
            public const uint PRINTER_NOTIFICATION_WAIT_TIME = 120 * 1000;  // 2 minutes

            // 9. conversion
            public const int APP_START_WAIT_TIME = 10 * 1000;  // 10 seconds

            // 10. wait on installation to anounce that the service will be up and running latedt by 5 mins
            public const int SERVICE_SIGNAL_TIMEOUT = 5 * 60 * 1000;
        }

        /// <summary>
        /// Progress markers that renderDoc writes through its ref parameter. MSExcel moves through
        /// APP_STARTING, CONVERTING and CONV_DONE, while MSPowerPoint also passes CONV_STARTED. An
        /// early return leaves the last state that was set.
        /// </summary>
        public enum ConversionState { NONE, APP_STARTING, CONV_STARTED, CONVERTING, CONV_DONE };

        /// <summary>
        /// Its fields are static ints rather than consts, so they are shared process-wide and can
        /// change at run time.
        /// </summary>
        public class MobileServerStatusConst
        {
            public static int ACTIVE_SERV_COUNT = 0;
            public static int MIN_INCATIVE_SERV_COUNT = 3;
            public static int MAX_INCATIVE_SERV_COUNT = 10;
        }

        /// <summary>
        /// Windows accepts custom service control codes only from 128 to 255, and 129 and 130 fall
        /// inside that range.
        /// </summary>
        public enum ServiceCustomCommands { JOBMGR_STOPPED = 129, JOBMGR_RUNNING_OK = 130 }   ; // from 128 to 255, user defined
    }
}
