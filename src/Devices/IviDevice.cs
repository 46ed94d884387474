using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HwMgr.Devices
{
    /// <summary>
    /// An instrument reached through VISA under its device name. It is asked for its identity
    /// ("*IDN?") when built; in simulation, or where VISA is missing, there is no instrument to
    /// ask and Model and Serial stay empty. An instrument that answers counts as built.
    /// </summary>
    public class IviDevice : HardwareDevice
    {
        private const int VI_SUCCESS = 0;
        private const int OpenTimeoutMs = 2000;

        private string m_Model = string.Empty;
        private string m_Serial = string.Empty;

        [DllImport("visa32.dll")]
        private static extern int viOpenDefaultRM(out int session);

        [DllImport("visa32.dll")]
        private static extern int viOpen(int session, string resourceName, int accessMode, int openTimeout, out int vi);

        [DllImport("visa32.dll")]
        private static extern int viWrite(int vi, byte[] buffer, int count, out int returnCount);

        [DllImport("visa32.dll")]
        private static extern int viRead(int vi, byte[] buffer, int count, out int returnCount);

        [DllImport("visa32.dll")]
        private static extern int viClose(int vi);

        public IviDevice(string nameIn, string assemblyIdIn, int hardwareId)
            : base(nameIn, assemblyIdIn)
        {
            HardwareId = hardwareId;
            if (NativeIoAvailable)
            {
                string identity = QueryIdentity(nameIn);
                HardwareFound = identity != null;
                HardwareBuilt = HardwareFound;
                if (HardwareFound)
                {
                    // The answer is "maker,model,serial,firmware".
                    string[] fields = identity.Trim().Split(',');
                    m_Model = fields.Length > 1 ? fields[1] : string.Empty;
                    m_Serial = fields.Length > 2 ? fields[2] : string.Empty;
                }
            }
        }

        public string Model
        {
            get { return m_Model; }
        }

        public string Serial
        {
            get { return m_Serial; }
        }

        /// <summary>
        /// An instrument is built once, as instance 0.
        /// </summary>
        public override string ExtensionString
        {
            get { return "_0"; }
        }

        /// <summary>
        /// Asks the instrument for its identity; null when it cannot be opened or does not answer.
        /// </summary>
        internal static string QueryIdentity(string resourceName)
        {
            int rm;
            int vi;
            try
            {
                if (viOpenDefaultRM(out rm) < VI_SUCCESS)
                {
                    return null;
                }
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            try
            {
                if (viOpen(rm, resourceName, 0, OpenTimeoutMs, out vi) < VI_SUCCESS)
                {
                    return null;
                }
                try
                {
                    byte[] query = Encoding.ASCII.GetBytes("*IDN?\n");
                    byte[] answer = new byte[256];
                    int count;
                    if (viWrite(vi, query, query.Length, out count) < VI_SUCCESS ||
                        viRead(vi, answer, answer.Length, out count) < VI_SUCCESS)
                    {
                        return null;
                    }
                    return Encoding.ASCII.GetString(answer, 0, count);
                }
                finally
                {
                    viClose(vi);
                }
            }
            finally
            {
                viClose(rm);
            }
        }
    }
}
