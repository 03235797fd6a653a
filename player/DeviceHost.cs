using System.Globalization;
using System.Runtime.InteropServices;

// The host's hand on the stand-in devices (desktop script commands): `unplug` / `plug` the output device (J23; the same
// speakers go for Unity's audio engine, J24), `play <wav>` on the speakers for the loopback capture (J67), `face <x> <y>
// <size>` / `face none` before the webcam (J60: centre and height normalized to the image, top-left origin).
public static class DeviceHost
{
    [DllImport("AudioCapture")] static extern void AudioCapture_StandInSetOutputPlugged(int plugged);
    [DllImport("AudioCapture")] static extern void AudioCapture_StandInPlay(float[] samples, int count, int rate);
    [DllImport("ScreenCapture")] static extern void ScreenCapture_StandInSetFace(int shown, float x, float y, float size);

    // Runs the command; false when it is not one of these.
    public static bool Do(string[] words)
    {
        switch (words.Length > 0 ? words[0] : "")
        {
            case "unplug":
            case "plug":
                AudioCapture_StandInSetOutputPlugged(words[0] == "plug" ? 1 : 0);
                UnityEngine.StandIn.AudioOutputDevice.Plugged = words[0] == "plug";
                return true;
            case "play":
                (float[] samples, int rate) = Desktop.ReadWav(words[1]);
                AudioCapture_StandInPlay(samples, samples.Length, rate);
                return true;
            case "face" when words.Length > 1 && words[1] == "none":
                ScreenCapture_StandInSetFace(0, 0, 0, 0);
                return true;
            case "face":
                ScreenCapture_StandInSetFace(1, Number(words[1]), Number(words[2]), Number(words[3]));
                return true;
            default:
                return false;
        }
    }

    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}
