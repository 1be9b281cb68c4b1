/*
 * Collects service-type names as string constants, each value spelled exactly like its member
 * name, mixing upper and mixed case as written.
 */
namespace CalleTo.Model.Enums
{
    public static class ServiceType
    {
        /// <summary>
        /// Because these are const fields, their values are embedded into calling assemblies at
        /// compile time, so changing a value only takes effect in callers after they are rebuilt.
        /// </summary>
        public const string GlobalRegistry = "GlobalRegistry";
        public const string TMAC = "TMAC";
        public const string EMM = "EMM";
        public const string SMSAPI = "SMSAPI";
        public const string WorkQueue = "WorkQueue";
        public const string TCacheManager = "TCacheManager";
        public const string IWE = "IWE";
        public const string TCM = "TCM";
        public const string TMC = "TMC";
        public const string TMACDataServer = "TMACDataServer";
        public const string IWEUI = "IWEUI";
        public const string REPORTSCHEDULER = "REPORTSCHEDULER";
        public const string OCMUI = "OCMUI";
        public const string EXPORTSCHEDULER = "EXPORTSCHEDULER";
        public const string SMSMANAGER = "SMSMANAGER";
        public const string TNOTIFIER = "TNOTIFIER";
        public const string TCOMM = "TCOMM";
        public const string WEBRTCRECORDER = "WEBRTCRECORDER";
        public const string SERVICEREGISTRY = "SERVICEREGISTRY";
        public const string USERPREFERENCE = "USERPREFERENCE";
        public const string JWTAUTHSERVER = "JWTAUTHSERVER";
    }
}
