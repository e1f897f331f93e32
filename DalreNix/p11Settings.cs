/*
 * Holds process-wide PKCS#11 settings as mutable static fields and, once at type initialization,
 * derives logging setup, per-API initialize-argument structures, UTF-8 byte forms of the PINs and
 * application name, and a PKCS#11 URI for the private key. Static field initializers run before
 * the static constructor, so the derived values reflect the declared defaults. Assigning the
 * string fields later does not refresh the byte arrays or the URI. A private helper also composes
 * a per-platform path to a mock module beside the assembly.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Logging;
using Net.Pkcs11Interop.LowLevelAPI40;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DalreNix
{
    /// <summary>
    /// Provides PKCS#11 library settings, factories and initialization arguments
    /// </summary>
    public static class p11Settings
    {
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        public static string Pkcs11LibraryPath = "C:\\Program Files\\Utimaco\\CryptoServer\\Lib\\cs_pkcs11_R2.dll";
        /// <summary>
        /// Read by the static constructor; any other value leaves all four InitArgs fields null.
        /// </summary>
        public static AppType AppType = AppType.MultiThreaded;
        public static string TokenSerial = null;
        public static string TokenLabel = null;
        public static string SecurityOfficerPin = "1234";
        public static string NormalUserPin = "1111";
        public static string ApplicationName = "TestHpaCryptoki";
        public static CK_C_INITIALIZE_ARGS InitArgs40 = null;
        public static Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS InitArgs41 = null;
        public static Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS InitArgs80 = null;
        public static Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS InitArgs81 = null;
        public static byte[] SecurityOfficerPinArray = null;
        public static byte[] NormalUserPinArray = null;
        public static byte[] ApplicationNameArray = null;
        public static string PrivateKeyUri = null;

        static p11Settings()
        {

            #region Logging settings

            // Enable logging that Pkcs11Interop library produces to Trace
            SimplePkcs11InteropLoggerFactory loggerFactory = new SimplePkcs11InteropLoggerFactory();
            // Registered globally, so later Pkcs11Interop loggers write through
            // System.Diagnostics.Trace.
            loggerFactory.EnableDiagnosticsTraceOutput();
            Pkcs11InteropLoggerFactory.SetLoggerFactory(loggerFactory);
            #endregion

            // CKF_OS_LOCKING_OK lets the module use native operating-system locking when several
            // threads call it. One structure is prepared per low-level API variant (40, 41, 80,
            // 81), since each declares its own CK_C_INITIALIZE_ARGS type.
            if (AppType == AppType.MultiThreaded)
            {
                // Prepare CK_C_INITIALIZE_ARGS structure for OS locking when using LowLevelAPI
                InitArgs40 = new CK_C_INITIALIZE_ARGS();
                InitArgs40.Flags = (uint)(CKF.CKF_OS_LOCKING_OK);

                InitArgs41 = new Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS();
                InitArgs41.Flags = (uint)(CKF.CKF_OS_LOCKING_OK);

                InitArgs80 = new Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS();
                InitArgs80.Flags = (uint)(CKF.CKF_OS_LOCKING_OK);

                InitArgs81 = new Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS();
                InitArgs81.Flags = (uint)(CKF.CKF_OS_LOCKING_OK);
            }


            // Prepare byte array representation of user PIN for use with LowLevelAPI
            SecurityOfficerPinArray = ConvertUtils.Utf8StringToBytes(SecurityOfficerPin);
            // The low-level API takes PINs as byte arrays, so each string is encoded as UTF-8 once
            // here.
            NormalUserPinArray = ConvertUtils.Utf8StringToBytes(NormalUserPin);
            ApplicationNameArray = ConvertUtils.Utf8StringToBytes(ApplicationName);

            // Prepare PKCS#11 URI of the private key
            PrivateKeyUri = new Pkcs11UriBuilder()
            {
                ModulePath = Pkcs11LibraryPath,
                Serial = TokenSerial,
                Token = TokenLabel,
                PinValue = NormalUserPin,
                Type = CKO.CKO_PRIVATE_KEY,
                Object = ApplicationName
            }.ToString();
        }
        /// <summary>
        /// Returns path to PKCS#11 library
        /// </summary>
        /// <returns>Path to PKCS#11 library</returns>
        private static string GetPkcs11MockLibraryPath()
        {
            // CodeBase is a URI, so LocalPath turns it into a file path before the directory is
            // taken. For example, an assembly at C:\app\DalreNix.dll with a 64-bit runtime on
            // Windows yields C:\app\pkcs11-mock\windows\pkcs11-mock-x64.dll.
            string pkcs11LibraryPath = typeof(p11Settings).Assembly.CodeBase;
            pkcs11LibraryPath = new Uri(pkcs11LibraryPath).LocalPath;
            pkcs11LibraryPath = Path.GetDirectoryName(pkcs11LibraryPath);
            pkcs11LibraryPath = Path.Combine(pkcs11LibraryPath, "pkcs11-mock");

            // Only the file extension and subfolder differ per platform. On any other platform the
            // path stops at the pkcs11-mock folder.
            if (Platform.IsWindows)
            {
                pkcs11LibraryPath = Path.Combine(pkcs11LibraryPath, "windows");
                pkcs11LibraryPath = Path.Combine(
                    pkcs11LibraryPath,
                    "pkcs11-mock-" + (Platform.Uses32BitRuntime ? "x86" : "x64") + ".dll");
            }
            else if (Platform.IsLinux)
            {
                pkcs11LibraryPath = Path.Combine(pkcs11LibraryPath, "linux");
                pkcs11LibraryPath = Path.Combine(
                    pkcs11LibraryPath,
                    "pkcs11-mock-" + (Platform.Uses32BitRuntime ? "x86" : "x64") + ".so");
            }
            else if (Platform.IsMacOsX)
            {
                pkcs11LibraryPath = Path.Combine(pkcs11LibraryPath, "osx");
                pkcs11LibraryPath = Path.Combine(
                    pkcs11LibraryPath,
                    "pkcs11-mock-" + (Platform.Uses32BitRuntime ? "x86" : "x64") + ".dylib");
            }
            pkcs11LibraryPath = "C:\\SoftHSM2\\lib\\softhsm2.dll";
            pkcs11LibraryPath  = "C:\\Program Files\\Utimaco\\CryptoServer\\Software\\PKCS11_R2\\lib\\cs_pkcs11_R2.dll";
            return pkcs11LibraryPath;
        }

    }
}
