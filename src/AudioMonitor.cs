/*
 * Watches the default render endpoint: its volume, mute, peak and loopback capture. CheckDevice
 * binds the endpoint and activates the volume and meter interfaces. It then tries to start a
 * loopback capture stream. Read copies volume state into an AudioState, and ReadCapture drains the
 * captured packets through one A-weighting filter per channel. Any COM failure in these paths
 * calls ReleaseDevice, which nulls deviceId and volume. The next CheckDevice then rebinds from
 * scratch, so callers are expected to call CheckDevice periodically before Read and ReadCapture.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleNia {
    /// <summary>
    /// Returned as-is when no device is bound: Ok false, empty strings, zeros.
    /// </summary>
    internal class AudioState {
        public bool Ok;
        public string DeviceName = "";
        public string DeviceId = "";
        public float VolumeDb;
        public float VolumeScalar;
        public bool Muted;
        public bool HardwareVolume;
        public float Peak;
    }

    // Volume et capture du périphérique par défaut.
    internal class AudioMonitor : IDisposable {
        private IMMDeviceEnumerator enumerator;
        private IMMDevice device;
        private IAudioEndpointVolume volume;
        private IAudioMeterInformation meter;
        private string deviceName = "";
        private string deviceId;
        private bool hardwareVolume;
        private IAudioClient client;
        private IAudioCaptureClient capture;
        public bool CaptureOk { get { return capture != null; } }
        private int channels;
        private int sampleRate;
        /// <summary>
        /// 0 = 32-bit float, 1 = 16-bit integer, 2 = 32-bit integer, chosen in StartCapture from
        /// the mix format.
        /// </summary>
        private int sampleFormat;
        private AWeighting[] filters;
        /// <summary>
        /// Conversion buffers are grown to the largest packet seen and reused across calls.
        /// </summary>
        private float[] fbuf = new float[0];
        private short[] sbuf = new short[0];
        private int[] ibuf = new int[0];

        public AudioMonitor() {
            enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorCom();
        }

        // Rebranche les interfaces quand le périphérique par défaut change.
        public void CheckDevice() {
            IMMDevice d = null;
            try {
                // Data-flow 0 and role 1 select the default render endpoint for the console role.
                enumerator.GetDefaultAudioEndpoint(0, 1, out d);
                string id;
                d.GetId(out id);
                // The endpoint is unchanged and still bound, so only the extra reference is
                // released. A capture that failed earlier is not retried on this path.
                if (id == deviceId && volume != null) { Marshal.ReleaseComObject(d); return; }
                ReleaseDevice();
                // Ownership moves to the field, and d is nulled so the catch below cannot release
                // the same object a second time.
                device = d; d = null;
                deviceId = id;
                object o;
                Guid riid = typeof(IAudioEndpointVolume).GUID;
                // 23 is CLSCTX_ALL; the same activation pattern is used for the meter and the
                // audio client.
                device.Activate(ref riid, 23, IntPtr.Zero, out o);
                volume = (IAudioEndpointVolume)o;
                riid = typeof(IAudioMeterInformation).GUID;
                device.Activate(ref riid, 23, IntPtr.Zero, out o);
                meter = (IAudioMeterInformation)o;
                uint cap;
                volume.QueryHardwareSupport(out cap);
                hardwareVolume = (cap & 0x1) != 0;
                deviceName = ReadName(device);
                // StartCapture swallows its own failures, so the device stays bound for volume
                // reading even when CaptureOk is false.
                StartCapture();
            } catch {
                if (d != null) Marshal.ReleaseComObject(d);
                ReleaseDevice();
            }
        }

        // Si le format du périphérique n'est pas un flux PCM classique, la
        // capture reste indisponible.
        private void StartCapture() {
            try {
                object o;
                Guid ic = typeof(IAudioClient).GUID;
                device.Activate(ref ic, 23, IntPtr.Zero, out o);
                client = (IAudioClient)o;
                IntPtr pf;
                client.GetMixFormat(out pf);
                // Fields are read from the WAVEFORMATEX at fixed offsets: tag at 0, channels at 2,
                // rate at 4, bits per sample at 14. Tag 3 is IEEE float, and 65534 is the
                // extensible form, whose subformat GUID sits at offset 24.
                int tag = (ushort)Marshal.ReadInt16(pf, 0);
                channels = Marshal.ReadInt16(pf, 2);
                sampleRate = Marshal.ReadInt32(pf, 4);
                int bits = Marshal.ReadInt16(pf, 14);
                bool isFloat = tag == 3;
                if (tag == 65534) {
                    byte[] guid = new byte[16];
                    Marshal.Copy(new IntPtr(pf.ToInt64() + 24), guid, 0, 16);
                    isFloat = new Guid(guid) == new Guid("00000003-0000-0010-8000-00AA00389B71");
                }
                if (isFloat && bits == 32) sampleFormat = 0;
                else if (!isFloat && bits == 16) sampleFormat = 1;
                else if (!isFloat && bits == 32) sampleFormat = 2;
                else { Marshal.FreeCoTaskMem(pf); throw new NotSupportedException(); }
                // Loopback
                // Freed once Initialize has used the format, even when it fails. The unsupported
                // branch frees it before throwing, because the catch does not.
                try { client.Initialize(0, 0x20000, 10000000, 0, pf, IntPtr.Zero); }
                finally { Marshal.FreeCoTaskMem(pf); }
                // The Initialize call above asks for a shared-mode loopback stream with a 1 s
                // buffer (10,000,000 units of 100 ns). The capture service is requested only after
                // that succeeds.
                Guid cc = typeof(IAudioCaptureClient).GUID;
                client.GetService(ref cc, out o);
                capture = (IAudioCaptureClient)o;
                // One filter per channel, because each keeps its own history; filters are rebuilt
                // at each rebind for the current rate.
                filters = new AWeighting[channels];
                for (int c = 0; c < channels; c++) filters[c] = new AWeighting(sampleRate);
                client.Start();
            } catch {
                if (capture != null) { Marshal.ReleaseComObject(capture); capture = null; }
                if (client != null) { Marshal.ReleaseComObject(client); client = null; }
            }
        }

        // Appelée à chaque cycle : dépile le flux capturé, lui applique la
        // pondération A, et renvoie la puissance moyenne mesurée ainsi que la
        // durée couverte. Le filtre reste accroché au flux même après la fin
        // d'un son, de sorte que les silences comptent égaux aux sons.
        public bool ReadCapture(out double meanSquare, out double seconds) {
            meanSquare = 0; seconds = 0;
            // Returns false with zero outputs when capture is unavailable. On true, a call that
            // found no packets leaves both outputs at zero.
            if (capture == null) return false;
            double sum = 0;
            long frames = 0;
            try {
                uint avail;
                int hr = capture.GetNextPacketSize(out avail);
                if (hr < 0) throw new COMException("capture", hr);
                while (avail > 0) {
                    IntPtr data;
                    uint nFrames;
                    uint flags;
                    ulong dev, qpc;
                    hr = capture.GetBuffer(out data, out nFrames, out flags, out dev, out qpc);
                    if (hr < 0) throw new COMException("capture", hr);
                    int nS = (int)nFrames * channels;
                    // Flag 0x2 marks a packet whose data must be treated as silence; its buffer is
                    // not read at all.
                    bool silent = (flags & 0x2) != 0;
                    if (!silent) {
                        if (sampleFormat == 0) {
                            if (fbuf.Length < nS) fbuf = new float[nS];
                            Marshal.Copy(data, fbuf, 0, nS);
                        } else if (sampleFormat == 1) {
                            if (sbuf.Length < nS) sbuf = new short[nS];
                            Marshal.Copy(data, sbuf, 0, nS);
                        } else {
                            if (ibuf.Length < nS) ibuf = new int[nS];
                            Marshal.Copy(data, ibuf, 0, nS);
                        }
                    }
                    // Les paquets silencieux passent aussi par le filtre :
                    // il faut compter le silence entre les sons.
                    for (int i = 0; i < nS; i++) {
                        double x = 0;
                        if (!silent) {
                            if (sampleFormat == 0) x = fbuf[i];
                            else if (sampleFormat == 1) x = sbuf[i] / 32768.0;
                            else x = ibuf[i] / 2147483648.0;
                        }
                        // Samples are interleaved, so sample i belongs to channel i % channels; in
                        // stereo, i = 5 goes to channel 1.
                        double y = filters[i % channels].Process(x);
                        sum += y * y;
                    }
                    // Exactly the frames obtained are released before asking for the next packet.
                    capture.ReleaseBuffer(nFrames);
                    frames += nFrames;
                    hr = capture.GetNextPacketSize(out avail);
                    if (hr < 0) throw new COMException("capture", hr);
                }
            } catch {
                // Any error drops the whole device, and the next CheckDevice will rebind it.
                ReleaseDevice();
                return false;
            }
            if (frames > 0) {
                // Example: 480 stereo frames at 48 kHz give sum / 960 as the mean square and 0.01
                // s of coverage.
                meanSquare = sum / ((double)frames * channels);
                seconds = (double)frames / sampleRate;
            }
            return true;
        }

        /// <summary>
        /// Reads a string property from the endpoint's property store. Type 31 is a wide-string
        /// PROPVARIANT; any other type, or any failure, yields "".
        /// </summary>
        private static string ReadName(IMMDevice d) {
            try {
                IPropertyStore ps;
                d.OpenPropertyStore(0, out ps);
                PropertyKey k = new PropertyKey();
                k.fmtid = new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0");
                k.pid = 14;
                PropVariant pv;
                ps.GetValue(ref k, out pv);
                string s = pv.vt == 31 ? Marshal.PtrToStringUni(pv.p1) : "";
                // The string is copied before PropVariantClear frees the variant's memory.
                Native.PropVariantClear(ref pv);
                Marshal.ReleaseComObject(ps);
                return s ?? "";
            } catch { return ""; }
        }

        public AudioState Read() {
            AudioState st = new AudioState();
            if (volume == null) return st;
            try {
                volume.GetMasterVolumeLevel(out st.VolumeDb);
                volume.GetMasterVolumeLevelScalar(out st.VolumeScalar);
                volume.GetMute(out st.Muted);
                if (meter != null) meter.GetPeakValue(out st.Peak);
                st.DeviceName = deviceName;
                st.DeviceId = deviceId ?? "";
                st.HardwareVolume = hardwareVolume;
                // Ok becomes true only after every volume call has succeeded; a failure releases
                // the device and returns the partly filled state.
                st.Ok = true;
            } catch { ReleaseDevice(); }
            return st;
        }

        /// <summary>
        /// The client is stopped before its interfaces are released. Clearing deviceId makes the
        /// next CheckDevice treat any endpoint as new.
        /// </summary>
        private void ReleaseDevice() {
            if (client != null) { try { client.Stop(); } catch {} }
            if (capture != null) { Marshal.ReleaseComObject(capture); capture = null; }
            if (client != null) { Marshal.ReleaseComObject(client); client = null; }
            if (meter != null) { Marshal.ReleaseComObject(meter); meter = null; }
            if (volume != null) { Marshal.ReleaseComObject(volume); volume = null; }
            if (device != null) { Marshal.ReleaseComObject(device); device = null; }
            deviceId = null;
        }

        public void Dispose() {
            ReleaseDevice();
            if (enumerator != null) { Marshal.ReleaseComObject(enumerator); enumerator = null; }
        }
    }
}
