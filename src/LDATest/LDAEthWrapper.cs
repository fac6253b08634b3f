/*
 * Declares a platform-invoke bridge into a native attenuator library, loaded from the relative
 * path given on every DllImport. The public static externs can be called directly. A few instance
 * methods wrap some of them and hold no state of their own. Most device calls take the device's
 * string as their first argument and return an int status. Where a value comes back through an out
 * parameter, the getter wrappers turn a nonzero status into -1. SetAttenuationInDb scales decibels
 * into the integer units the native attenuation call expects.
 */
using System;
using System.Runtime.InteropServices;

namespace LDATest
{
    public class LDAEthWrapper {
        /// <summary>
        /// Exposed only as a raw static extern; no instance wrapper in this class calls it.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern void fnLDA_Init();

        /// <summary>
        /// EntryPoint binds the native export to a private name, which frees the public name
        /// fnLDA_LibVersion for the managed wrapper below. Declaring the return as IntPtr rather
        /// than string stops the marshaller from trying to free the native buffer, which a string
        /// return type would do.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll", EntryPoint = "fnLDA_LibVersion")]
        private static extern IntPtr fnLDA_LibVersion_native();

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int    fnLDA_GetLibVersion();

        /// <summary>
        /// A C# bool parameter marshals by default as a 4-byte Win32 BOOL, so the native side
        /// receives 0 or 1 as an int.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern void fnLDA_SetTestMode(bool testmode);

        /// <summary>
        /// With no CharSet given, string arguments marshal as null-terminated ANSI char pointers,
        /// so the device string must be representable in the system ANSI code page.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_InitDevice(string deviceip);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_CloseDevice(string deviceip);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_CheckDeviceReady(string deviceip);

        /// <summary>
        /// The int return is a status code, and the value arrives through the out parameter. The
        /// wrappers here treat any nonzero status as failure and then ignore the out value.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetMaxChannels(string deviceip, out int respdata);

        /// <summary>
        /// The caller allocates this byte array and decodes whatever the native side writes into
        /// it. No length is passed alongside it, so the native side sees only the start of the
        /// buffer.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetModelName(string deviceip, [In, Out] byte[] respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetSerialNumber(string deviceip, out int respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetSoftwareVersion(string deviceip, [In, Out] byte[] respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetIPMode(string deviceip, out int respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetIPAddress(string deviceip, [In, Out] byte[] respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetNetmask(string deviceip, [In, Out] byte[] respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetGateway(string deviceip, [In, Out] byte[] respdata);

        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetWorkingFrequency(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetMinWorkingFrequency(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetMaxWorkingFrequency(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetChannel(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetMaxAttenuation(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetMinAttenuation(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetAttenuation(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetRampStart(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetRampEnd(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetDwellTime(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetDwellTimeTwo(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetIdleTime(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetHoldTime(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetAttenuationStep(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetAttenuationStepTwo(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetRF_On(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileMaxLength(string deviceip, out int respdata);
        /// <summary>
        /// The index selects which profile element to read; its valid range is not checked on the
        /// managed side.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileElement(string deviceip, int index, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileCount(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileDwellTime(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileIdleTime(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetProfileIndex(string deviceip, out int respdata);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_GetFeatures(string deviceip, out int respdata);

        /// <summary>
        /// Setters pass their int argument straight through and return the native status without
        /// any unit conversion.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetWorkingFrequency(string deviceip, int frequency);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetChannel(string deviceip, int channel);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetAttenuation(string deviceip, int attenuation);
        /// <summary>
        /// Unlike fnLDA_SetAttenuation, this variant takes the channel as an explicit argument
        /// instead of relying on an earlier SetChannel call.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetAttenuationQ(string deviceip, int attenuation, int channel);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetAttenuationStep(string deviceip, int attenuationstep);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetAttenuationStepTwo(string deviceip, int attenuationstep2);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRampStart(string deviceip, int rampstart);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRampEnd(string deviceip, int rampstop);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetDwellTime(string deviceip, int dwelltime);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetDwellTimeTwo(string deviceip, int dwelltime2);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetIdleTime(string deviceip, int idletime);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetHoldTime(string deviceip, int holdtime);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRampDirection(string deviceip, bool up);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRampMode(string deviceip, bool mode);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRampBidirectional(string deviceip, bool bidir_enable);
        /// <summary>
        /// The bool go is marshalled as a 4-byte BOOL, as with the other flag setters above.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_StartRamp(string deviceip, bool go);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetProfileElement(string deviceip, int index, int attenuation);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetProfileCount(string deviceip, int profilecount);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetProfileIdleTime(string deviceip, int idletime);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetProfileDwellTime(string deviceip, int dwelltime);
        /// <summary>
        /// The mode is a plain int passed through; the values it accepts are defined only by the
        /// native library.
        /// </summary>
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_StartProfile(string deviceip, int mode);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SetRFOn(string deviceip, bool on);
        [DllImport("./VNX_Eth_Attn64.dll")]
        public static extern int fnLDA_SaveSettings(string deviceip);

        /// <summary>
        /// A null pointer yields an empty string instead of null. Otherwise PtrToStringAnsi copies
        /// bytes up to the first NUL into a managed string, leaving the native buffer untouched.
        /// </summary>
        public static string fnLDA_LibVersion() {
            IntPtr p = fnLDA_LibVersion_native();
            if (p == IntPtr.Zero) {
                return "";
            }
            return Marshal.PtrToStringAnsi(p);
        }

        /// <summary>
        /// Each instance method forwards to a static extern. The class has no fields, so any
        /// instance behaves the same.
        /// </summary>
        public void SetTestMode(bool mode) {
            fnLDA_SetTestMode(mode);
        }

        /// <summary>
        /// Returns the native status unchanged. This differs from the value getters below, which
        /// replace a failing status with -1.
        /// </summary>
        public int InitDevice(string deviceip) {
            return fnLDA_InitDevice(deviceip);
        }

        public int CloseDevice(string deviceip) {
            return fnLDA_CloseDevice(deviceip);
        }

        public int GetSerialNumber(string deviceip) {
            int serialnum;
			// When the native call fails, -1 is returned, which no real serial number is.
			if (fnLDA_GetSerialNumber(deviceip, out serialnum) != 0) return -1;
            return serialnum;
        }

        // Get the current version of the library
        public int GetDLLVersion() {
            // Returns the library version as the native int, with no status check or -1 mapping.
            // fnLDA_LibVersion gives the string form.
            return fnLDA_GetLibVersion();
        }

        /// <summary>
        /// Multiplies decibels by 20 and casts to int, which truncates toward zero. For example,
        /// 10.5 dB becomes 210 units, and 12.34f * 20 ≈ 246.8 becomes 246. A fractional request is
        /// therefore rounded down to the nearest 0.05 dB.
        /// </summary>
        public int SetAttenuationInDb(string deviceip, float attenuation) {
            return fnLDA_SetAttenuation(deviceip, (int)(attenuation * 20));
        }

		/// <summary>
		/// Passes raw integer units with no scaling. By the factor in SetAttenuationInDb, 200 here
		/// means 10 dB.
		/// </summary>
		public int SetAttenuation(string deviceip, int attenuation) {
            return fnLDA_SetAttenuation(deviceip, attenuation);
        }

		public int GetAttenuation(string deviceip) {
            int attenuation;
            // As with GetSerialNumber, a failed native call returns -1. The result is in the same
            // step units that SetAttenuation takes, not in dB.
            if (fnLDA_GetAttenuation(deviceip, out attenuation) != 0) return -1;
            return attenuation;
        }

        /// <summary>
        /// The frequency is forwarded as given; its units and allowed range are whatever the native
        /// call accepts.
        /// </summary>
        public int SetWorkingFrequency(string deviceip, int frequency) {
            return fnLDA_SetWorkingFrequency(deviceip, frequency);
        }

        /// <summary>
        /// The channel number is forwarded unchanged, and the native status is returned as is.
        /// </summary>
        public int SetChannel(string deviceip, int channel) {
            return fnLDA_SetChannel(deviceip, channel);
        }
    }
}
