/*
 * Holds one listening setup and turns it into the sound level reached at full system volume.
 * VoltsAtIem models the source driving the earphone through its output impedance and an optional
 * 10 Ω adapter. KnobDb maps a speaker volume knob position to dB. SplAtFullVolume picks the
 * formula for the device kind. Set and Lines are the two halves of a key=value text format, and
 * Lines writes every key that Set accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanleNia {
    // Index order of the "Type d'appareil" combo: wired, wireless, speaker.
    internal enum DeviceKind { Jack, Wireless, Speaker }

    internal class Profile {
        public string Name = "Zero:RED + Apple USB-C (UE)";
        public DeviceKind Kind = DeviceKind.Jack;
        public double Sensitivity = 117.5;   // dB SPL @1 V
        public double Impedance = 17.5;      // Ω charge représentative
        public bool Adapter10;               // adaptateur ajoutant 10 Ω en série
        public double SourceVrms = 0.5;      // Vrms max de la source sous charge nominale
        public double SourceZout = 0.9;      // Ω impédance de sortie de la source
        public double MaxSpl = 100;          // SPL max ressenti à l'IEM au volume max
        public double RefDistance = 1.0;     // m, distance de référence du MaxSpl
        public double ListenDistance = 1.0;  // m, distance d'écoute réelle
        public bool KnobLinked = true;
        public double KnobPos = 10;
        public double KnobMax = 10;
        public bool KnobLog = true;
        public bool MeterPostVolume = false;
        public string DeviceId = "";
        public string DeviceName = "";

        public Profile Clone(string newName) {
            // A memberwise copy is enough because every field is a value type or string. The copy
            // is detached from any bound audio device.
            Profile p = (Profile)MemberwiseClone();
            p.Name = newName;
            p.DeviceId = "";
            p.DeviceName = "";
            return p;
        }

        // Tension aux bornes de l'IEM quand la source délivre vSource en charge.
        public double VoltsAtIem(double vSource) {
            // Voltage divider: 0.5 V into 17.5 Ω with 0.9 Ω source gives 0.5·17.5/18.4 ≈ 0.476 V.
            // With the adapter, Zout is 10.9 Ω and the result is ≈ 0.308 V.
            double zout = SourceZout + (Adapter10 ? 10.0 : 0.0);
            return vSource * Impedance / (Impedance + zout);
        }

        // Position du potentiomètre seul, en dB (-120 = silence).
        public double KnobDb() {
            // Position is normalised to 0–1; KnobMax ≤ 0 counts as fully open (0 dB).
            double n = KnobMax > 0 ? Math.Max(0, Math.Min(1, KnobPos / KnobMax)) : 1;
            if (n <= 0) return -120;
            // The linear taper spans 60 dB: n = 0.5 gives -30 dB.
            if (!KnobLog) return -60 * (1 - n);
            // The log taper reaches 0 dB at n = 1. At n = 0.5, (√32.1 − 1)/31.1 ≈ 0.150 gives
            // about -16.5 dB.
            return 20 * Math.Log10((Math.Pow(32.1, n) - 1) / 31.1);
        }

        // SPL au tympan du casque/IEM à volume 100 % — projection pure du
        // profil, sans le volume système de Windows ni les effets audio.
        public double SplAtFullVolume() {
            if (Kind == DeviceKind.Wireless)
                return MaxSpl;
            if (Kind == DeviceKind.Speaker) {
                double d = Math.Max(0.05, ListenDistance);
                double r = Math.Max(0.05, RefDistance);
                // Inverse-distance law: listening at 2 m with a 1 m reference subtracts ≈ 6.0 dB.
                // The knob counts only when it is not linked to system volume.
                return MaxSpl - 20 * Math.Log10(d / r) + (KnobLinked ? 0 : KnobDb());
            }
            double v = VoltsAtIem(SourceVrms);
            // With the defaults, 117.5 + 20·log10(0.476) ≈ 111.0 dB. The 1e-9 floor keeps a zero
            // voltage from reaching log of zero.
            return Sensitivity + 20 * Math.Log10(Math.Max(v, 1e-9));
        }

        // Affectation champ par champ.
        public bool Set(string k, string v) {
            double d; bool b;
            // Both parses run for every key. A known key with an unparsable value keeps the old
            // value but still returns true; false means only an unknown key.
            bool haveD = double.TryParse(v, NumberStyles.Float, Settings.Inv, out d);
            bool haveB = bool.TryParse(v, out b);
            switch (k) {
                case "Name": if (v.Length > 0) Name = v; break;
                // Kind is stored as its integer index, and only 0–2 are accepted.
                case "Kind": { int kk; if (int.TryParse(v, out kk) && kk >= 0 && kk <= 2) Kind = (DeviceKind)kk; } break;
                case "Sensitivity": if (haveD) Sensitivity = d; break;
                case "Impedance": if (haveD) Impedance = d; break;
                case "Adapter10": if (haveB) Adapter10 = b; break;
                case "SourceVrms": if (haveD) SourceVrms = d; break;
                case "SourceZout": if (haveD) SourceZout = d; break;
                case "MaxSpl": if (haveD) MaxSpl = d; break;
                case "RefDistance": if (haveD) RefDistance = d; break;
                case "ListenDistance": if (haveD) ListenDistance = d; break;
                case "KnobLinked": if (haveB) KnobLinked = b; break;
                case "KnobPos": if (haveD) KnobPos = d; break;
                case "KnobMax": if (haveD) KnobMax = d; break;
                case "KnobLog": if (haveB) KnobLog = b; break;
                case "MeterPostVolume": if (haveB) MeterPostVolume = b; break;
                case "DeviceId": DeviceId = v; break;
                case "DeviceName": DeviceName = v; break;
                default: return false;
            }
            return true;
        }

        public IEnumerable<string> Lines() {
            yield return "[profile]";
            yield return "Name=" + Name;
            yield return "Kind=" + (int)Kind;
            yield return "Sensitivity=" + Sensitivity.ToString(Settings.Inv);
            yield return "Impedance=" + Impedance.ToString(Settings.Inv);
            // Booleans are written as True/False, which bool.TryParse reads back.
            yield return "Adapter10=" + Adapter10;
            yield return "SourceVrms=" + SourceVrms.ToString(Settings.Inv);
            yield return "SourceZout=" + SourceZout.ToString(Settings.Inv);
            yield return "MaxSpl=" + MaxSpl.ToString(Settings.Inv);
            yield return "RefDistance=" + RefDistance.ToString(Settings.Inv);
            yield return "ListenDistance=" + ListenDistance.ToString(Settings.Inv);
            yield return "KnobLinked=" + KnobLinked;
            yield return "KnobPos=" + KnobPos.ToString(Settings.Inv);
            yield return "KnobMax=" + KnobMax.ToString(Settings.Inv);
            yield return "KnobLog=" + KnobLog;
            yield return "MeterPostVolume=" + MeterPostVolume;
            yield return "DeviceId=" + DeviceId;
            yield return "DeviceName=" + DeviceName;
        }
    }
}
