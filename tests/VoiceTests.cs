/*
 * Tests drive the game host through the shared SurfWorld base, checking the arrival line and
 * subtitle and the camera focus, then use reflection to test a nonpublic voice type built from an
 * in-memory WAV, along with the gain math in VoiceSpatial.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using GTA;
using Xunit;

/// <summary>The attendant's voice and the sounds, and the arrival focus.</summary>
public class VoiceTests : SurfWorld
{
    /// <summary>
    /// Called once per tick to count the sounds playing at that moment.
    /// </summary>
    [DllImport("winmm.dll")] private static extern int standin_sounds_playing();

    /// <summary>
    /// At least two sounds on all thirty ticks means something besides the ocean wash stays audible
    /// throughout.
    /// </summary>
    [Fact]
    public void TheArrivalLinePlaysWithItsSubtitle()
    {
        OrderAndWait(0, false);
        Assert.Equal("Your board’s here. Try surfing it before you turn it into evidence.", Host.Subtitles[0]);
        // The ocean wash alone plays one sound, two only while its copies cross-fade for 600 ms.
        for (int i = 0; i < 30; i++, Host.Tick()) Assert.True(standin_sounds_playing() >= 2);
    }

    [Fact]
    public void TheCameraTurnsToTheArrivingAttendantUnlessThePlayerLooks()
    {
        Host.Browser(PriretoRequestGate.Site, PriretoRequestGate.RentPage);
        Host.Tick();
        Assert.True(UntilNotice("Your board is here.", 60f));
        Host.Wait(1f);
        // A magnitude between 120 and 240 degrees is roughly half a turn from 0, the heading the
        // next test expects when nothing turns the camera.
        Assert.InRange(Math.Abs(Host.CameraHeading), 120f, 240f);
    }

    [Fact]
    public void LookingAroundEndsTheFocus()
    {
        Host.Browser(PriretoRequestGate.Site, PriretoRequestGate.RentPage);
        Host.Tick();
        // Setting look input before the notice arrives makes the player look around, which keeps
        // the heading at 0.
        Host.Look = 0.5f;
        Assert.True(UntilNotice("Your board is here.", 60f));
        Host.Wait(1f);
        Assert.Equal(0f, Host.CameraHeading);
    }

    /// <summary>
    /// Writes a 44-byte mono 16-bit PCM header (RIFF size 36 plus data bytes, byte rate rate*2,
    /// block align 2) and rewinds the stream so the constructor reads from the start.
    /// </summary>
    private static object Voice(short[] samples, int rate)
    {
        MemoryStream wav = new MemoryStream();
        BinaryWriter w = new BinaryWriter(wav);
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (short s in samples) w.Write(s);
        wav.Position = 0;
        Type type = typeof(LongboardSurf).GetNestedType("SpatialVoice", BindingFlags.NonPublic);
        return type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Stream) }, null).Invoke(new object[] { wav });
    }

    [Fact]
    public void AVoiceKnowsItsLengthAndWhenItIsLoud()
    {
        // One second at 8000 Hz: silent, then a loud half.
        short[] samples = new short[8000];
        // Samples 4000 to 7999 alternate between 16000 and -16000, so the second half-second is
        // loud, and 8000 samples at 8000 Hz give DurationMs 1000.
        for (int i = 4000; i < 8000; i++) samples[i] = (short)(i % 2 == 0 ? 16000 : -16000);
        object voice = Voice(samples, 8000);
        Type type = voice.GetType();
        Assert.Equal(1000, type.GetProperty("DurationMs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(voice));
        MethodInfo level = type.GetMethod("Level", BindingFlags.NonPublic | BindingFlags.Instance);
        // 200 ms falls on sample 1600, in the silence, and 800 ms falls on sample 6400, in the
        // loud half.
        Assert.True((float)level.Invoke(voice, new object[] { 200 }) < 0.018f);
        Assert.True((float)level.Invoke(voice, new object[] { 800 }) > 0.018f);
        ((IDisposable)voice).Dispose();
    }

    [Fact]
    public void GainsFallWithDistanceAndPanToTheSpeakersSide()
    {
        float left, right, farLeft, farRight;
        // A second argument of 0 gives equal channels, raising the first from 2 to 30 lowers the
        // gain, and 1 or -1 tips it right or left.
        VoiceSpatial.Gains(2f, 0f, out left, out right);
        Assert.Equal(left, right);
        VoiceSpatial.Gains(30f, 0f, out farLeft, out farRight);
        Assert.True(farLeft < left);
        VoiceSpatial.Gains(2f, 1f, out left, out right);
        Assert.True(right > left);
        VoiceSpatial.Gains(2f, -1f, out left, out right);
        Assert.True(left > right);
    }
}
