using System;
using System.Web;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32;
using System.Net;
using System.Net.NetworkInformation;



namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class LicenseHelper : LicenseProvider
    {
        /// <summary>
        /// The bool result reports whether the window was disabled before this call, not whether
        /// the call succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool enable);
        /// <summary>
        /// CharSet.Auto picks the wide-character entry point, so size counts characters, not bytes.
        /// The StringBuilder needs at least that capacity. A return of 0 means failure, and a
        /// return equal to size means the path was cut short.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        internal static extern int GetModuleFileName(ModuleHandle module, StringBuilder fileName, int size);
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error give the reason when this returns false.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool TerminateProcess(IntPtr process, int exitCode);
        /// <summary>
        /// The returned pseudo-handle always stands for the calling process and never needs
        /// CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
        internal static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// Only the low 32 bits of the size come back when fileSizeHigh is IntPtr.Zero. 0xFFFFFFFF
        /// is a failure only if GetLastError is also nonzero.
        /// </summary>
        [DllImport("kernel32", SetLastError=true)]
        internal static extern uint GetFileSize(uint file, IntPtr fileSizeHigh);
        /// <summary>
        /// bytesToRead must not exceed buffer.Length. A nonzero result with bytesRead of 0 means
        /// end of file, not an error.
        /// </summary>
        [DllImport("kernel32", SetLastError=true)]
        internal static extern uint ReadFile(uint file, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);
        /// <summary>
        /// This overload returns the handle as uint so it can feed the uint-handle ReadFile,
        /// WriteFile, GetFileSize and CloseHandle declared here. A failed open shows up as
        /// 0xFFFFFFFF.
        /// </summary>
        [DllImport("kernel32", SetLastError=true)]
        internal static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
        /// <summary>
        /// Without SetLastError, Marshal.GetLastWin32Error is not reliable after this overload, so
        /// use the uint overload when the failure reason matters.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);
        /// <summary>
        /// A true result with bytesWritten below bytesToWrite is a partial write, and the caller
        /// has to loop.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool WriteFile(uint file, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        /// <summary>
        /// Each handle from the uint CreateFile must be closed exactly once. Closing it twice can
        /// close a handle that was since reused.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool CloseHandle(uint handle);
        /// <summary>
        /// If the buffer is too small, the call fails and writes the needed byte count into size.
        /// The usual pattern is to call once to size the buffer, allocate it, then call again.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet=CharSet.Ansi)]
        internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref long size);
        /// <summary>
        /// NoInlining, used on every member here, keeps each method as its own frame, so it still
        /// shows in stack traces and is never folded into its caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return CreateLicense(context, type, instance, allowExceptions, true, true, true, LicenseKey2, LicenseeName, LicenseKeyBytes, !allowExceptions);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SetRetryCount(int count)
        {
            retryCount = count;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int GetRetryCount()
        {
            return retryCount;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int GetCheckValue(int value)
        {
            return (int)(GetRandomScale() * value);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int ComputeOffset(int value, int shift)
        {
            return value << shift;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int ComputeMask(int value, int bits)
        {
            return (int)(value & ((1L << bits) - 1));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal double GetRandomScale()
        {
            uint t = seedOne ^ (seedOne << 11);
            seedOne = seedTwo;
            seedTwo = seedThree;
            seedThree = seedFour;
            seedFour = seedFour ^ (seedFour >> 19) ^ t ^ (t >> 8);
            return seedFour * InvTwoPow32;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void ApplyLicenseData(byte[] data)
        {
            string[] lines = Encoding.UTF8.GetString(data).Split('\n');
            LicenseeName = lines[0].Trim();
            LicenseKey2 = lines[1].Trim();
            SignatureBytes = Convert.FromBase64String(lines[2].Trim());
            LicenseKeyBytes = Encoding.UTF8.GetBytes(FormatLicenseText(LicenseeName, LicenseKey2));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal uint GetLicenseFlags()
        {
            uint flags = 0;
            if (LicenseKey2 != null)
            {
                flags |= ModeOne;
            }
            if (LicenseKeyBytes != null && SignatureBytes != null)
            {
                flags |= ModeTwo;
            }
            return flags;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int GetStatus()
        {
            if (LicenseKeyBytes == null || SignatureBytes == null)
            {
                return (int)StateOne;
            }
            if (PublicKeyBlob == null)
            {
                return (int)StateTwo;
            }
            if (!VerifySignature(LoadRsaKey(Encoding.UTF8.GetString(PublicKeyBlob)), LicenseKeyBytes, SignatureBytes))
            {
                return (int)StateThree;
            }
            return (int)StateFour;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsLicenseValid()
        {
            return GetStatus() == StateFour;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ResetState()
        {
            seedOne = (uint)Environment.TickCount;
            seedTwo = MixConstantA;
            seedThree = MixConstantB;
            seedFour = MixConstantC;
            retryCount = 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal License CreateLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool checkDesignTime, bool checkRuntime, bool showMessage, string key, string name, byte[] data, bool silent)
        {
            bool designTime = context != null && context.UsageMode == LicenseUsageMode.Designtime;
            if (context != null && !designTime && checkRuntime)
            {
                string savedKey = context.GetSavedLicenseKey(type, null);
                if (savedKey != null)
                {
                    key = savedKey;
                }
            }
            if (data == null)
            {
                byte[] fileData = ReadKeyFile(GetResourceName(type.Assembly, type));
                if (fileData != null)
                {
                    ApplyLicenseData(fileData);
                }
                data = LicenseKeyBytes;
            }
            if (key == null)
            {
                key = LicenseKey2;
            }
            if (name == null)
            {
                name = LicenseeName;
            }
            if (IsTypeLicensed(type, key) && IsLicenseValid() && StructuralComparisons.StructuralEqualityComparer.Equals(data, Encoding.UTF8.GetBytes(FormatLicenseText(name, key))))
            {
                if (designTime && checkDesignTime)
                {
                    context.SetSavedLicenseKey(type, key);
                }
                return new HelperLicense(key);
            }
            SetRetryCount(GetRetryCount() + 1);
            LicenseException error = instance == null ? new LicenseException(type) : new LicenseException(type, instance);
            if (!silent)
            {
                if (showMessage)
                {
                    ShowMessage(error.Message);
                }
                if (allowExceptions)
                {
                    throw error;
                }
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal string GetResourceName(Assembly assembly, Type type)
        {
            if (ResourceCache == null)
            {
                ResourceCache = new SortedList();
            }
            string path = (string)ResourceCache[type.FullName];
            if (path == null)
            {
                path = Path.Combine(Path.GetDirectoryName(assembly.Location), type.FullName + ".lic");
                ResourceCache[type.FullName] = path;
            }
            return path;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsTypeLicensed(Type type, string key)
        {
            string normalized = NormalizeKey(key);
            if (normalized.Length <= 8)
            {
                return false;
            }
            string body = normalized.Substring(0, normalized.Length - 8);
            return normalized.Substring(body.Length) == ComputeChecksum(body, ProductCode, type.FullName).ToString("X8");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsLicenseEnforced()
        {
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ShowMessage(string message)
        {
            MessageBox.Show(message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetMachineName()
        {
            if (!hasCachedMachineName)
            {
                cachedMachineName = Environment.MachineName;
                hasCachedMachineName = true;
            }
            return cachedMachineName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string TransformKey(string key)
        {
            string normalized = NormalizeKey(key);
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < normalized.Length; i += 4)
            {
                if (i > 0)
                {
                    result.Append('-');
                }
                result.Append(normalized.Substring(i, Math.Min(4, normalized.Length - i)));
            }
            return result.ToString();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string BuildLicenseString(bool useProcessor, bool useBios, bool useDisk, bool useAdapter, bool useHost, bool useUser)
        {
            string result = "";
            if (useProcessor)
            {
                result = ConcatenateParts(result, GetProcessorId());
            }
            if (useBios)
            {
                result = ConcatenateParts(result, GetBiosSerial());
            }
            if (useDisk)
            {
                result = ConcatenateParts(result, GetVolumeSerial());
            }
            if (useAdapter)
            {
                result = ConcatenateParts(result, GetMacAddress());
            }
            if (useHost)
            {
                result = ConcatenateParts(result, GetHostName());
            }
            if (useUser)
            {
                result = ConcatenateParts(result, GetUserName());
            }
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string NormalizeKey(string key)
        {
            StringBuilder result = new StringBuilder();
            if (key != null)
            {
                foreach (char c in key)
                {
                    if (char.IsLetterOrDigit(c))
                    {
                        result.Append(char.ToUpperInvariant(c));
                    }
                }
            }
            return result.ToString();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetProcessorId()
        {
            if (!hasCachedProcessorId)
            {
                cachedProcessorId = GetWmiProperty(QueryWmi("SELECT ProcessorId FROM Win32_Processor"), "ProcessorId");
                hasCachedProcessorId = true;
            }
            return cachedProcessorId;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetBiosSerial()
        {
            if (!hasCachedBiosSerial)
            {
                cachedBiosSerial = GetWmiProperty(QueryWmi("SELECT SerialNumber FROM Win32_BIOS"), "SerialNumber");
                hasCachedBiosSerial = true;
            }
            return cachedBiosSerial;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint ComputeHash(string text, string prefix, string suffix)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(prefix + text + suffix)), 0);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ReadValue(string section, string key)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\" + section))
            {
                object value = registryKey == null ? null : registryKey.GetValue(key);
                if (value == null)
                {
                    return "";
                }
                return value.ToString();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static RSA LoadRsaKey(string keyXml)
        {
            RSA rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(keyXml);
            return rsa;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool VerifySignature(RSA rsa, byte[] data, byte[] signature)
        {
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] ReadKeyFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllBytes(path);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ConcatenateParts(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second;
            }
            return first + "|" + second;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint ComputeChecksum(string text, string prefix, string suffix)
        {
            uint hash = 2166136261U;
            foreach (char c in prefix + text + suffix)
            {
                hash = (hash ^ c) * 16777619U;
            }
            return hash;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetMacAddress()
        {
            if (!hasCachedAdapterAddress)
            {
                cachedAdapterAddress = "";
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        cachedAdapterAddress = adapter.GetPhysicalAddress().ToString();
                        break;
                    }
                }
                hasCachedAdapterAddress = true;
            }
            return cachedAdapterAddress;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetHostName()
        {
            if (!hasCachedHostName)
            {
                cachedHostName = Dns.GetHostName();
                hasCachedHostName = true;
            }
            return cachedHostName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetOsVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string FormatLicenseText(string name, string key)
        {
            return ConcatenateParts(name, NormalizeKey(key));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetWmiProperty(ManagementObjectCollection items, string propertyName)
        {
            foreach (ManagementBaseObject item in items)
            {
                object value = item[propertyName];
                if (value != null)
                {
                    return value.ToString();
                }
            }
            return "";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ManagementObjectCollection QueryWmi(string query)
        {
            return new ManagementObjectSearcher(query).Get();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetCpuId()
        {
            return GetProcessorId();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetVolumeSerial()
        {
            if (!hasCachedDiskSerial)
            {
                cachedDiskSerial = GetWmiProperty(QueryWmi("SELECT VolumeSerialNumber FROM Win32_LogicalDisk"), "VolumeSerialNumber");
                hasCachedDiskSerial = true;
            }
            return cachedDiskSerial;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetUserName()
        {
            return Environment.UserName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetDomainName()
        {
            return Environment.UserDomainName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public LicenseHelper()
        {
            ResetState();
        }

        /// <summary>
        /// This is 1 / 2^31. Multiplying a value in 0..2^31-1 by it gives a double in [0, 1); for
        /// example, 2^31-1 gives about 0.9999999995.
        /// </summary>
        private const double InvTwoPow31 = 4.656612873077393e-10d;
        /// <summary>
        /// This is 1 / 2^32. uint.MaxValue times this is about 0.99999999977, so a full 32-bit
        /// value maps into [0, 1) and never reaches 1.
        /// </summary>
        private const double InvTwoPow32 = 2.3283064365386963e-10d;
        private const uint MixConstantA = 842502087U;
        private const uint MixConstantB = 3579807591U;
        private const uint MixConstantC = 273326509U;
        /// <summary>
        /// 2^30 is 0x40000000, the highest bit that keeps a signed int positive.
        /// </summary>
        private const uint Bit30 = 1073741824U;
        /// <summary>
        /// 2^31 is 0x80000000. In a uint it is the sign bit of an int, so casting a value with this
        /// bit set to int gives a negative number.
        /// </summary>
        private const uint Bit31 = 2147483648U;
        private const uint ModeOne = 1U;
        private const uint ModeTwo = 2U;
        private const uint StateOne = 1U;
        private const uint StateTwo = 2U;
        private const uint StateThree = 3U;
        private const uint StateFour = 4U;
        /// <summary>
        /// Both caches are static and shared by every instance. SortedList is not synchronized, so
        /// threads that write to them at the same time need a lock.
        /// </summary>
        private static SortedList PropertyCache;
        private static SortedList ResourceCache;
        internal static byte[] PublicKeyBlob;
        /// <summary>
        /// These seeds belong to each instance, unlike the static caches and key material below.
        /// </summary>
        private uint seedOne;
        private uint seedTwo;
        private uint seedThree;
        private uint seedFour;
        private uint seedFive;
        private uint seedSix;
        private int retryCount;
        /// <summary>
        /// The static key and signature bytes are shared process-wide, so assigning them from one
        /// instance changes what every instance sees.
        /// </summary>
        internal static byte[] LicenseKeyBytes;
        internal static byte[] SignatureBytes;
        internal static string ProductCode;
        private static string productName;
        internal static string LicenseeName;
        internal static string LicenseKey2;
        /// <summary>
        /// Each cached value has a bool beside it that marks it as filled. This lets a null or
        /// empty lookup result still count as cached instead of being queried again.
        /// </summary>
        private static string cachedMachineName;
        private static bool hasCachedMachineName;
        private static string cachedHostName;
        private static bool hasCachedHostName;
        private static string cachedAdapterAddress;
        private static bool hasCachedAdapterAddress;
        private static string cachedProcessorId;
        private static bool hasCachedProcessorId;
        private static string cachedDiskSerial;
        private static bool hasCachedDiskSerial;
        private static string cachedBiosSerial;
        private static bool hasCachedBiosSerial;
    }

    /// <summary>
    /// The licence that CreateLicense grants: it holds the key that passed the check.
    /// </summary>
    internal class HelperLicense : License
    {
        private string key;

        internal HelperLicense(string key)
        {
            this.key = key;
        }

        public override string LicenseKey
        {
            get { return key; }
        }

        public override void Dispose()
        {
        }
    }
}
