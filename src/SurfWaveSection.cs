/*
 * Reads nine finite height samples around the rider to tell wave face, bottom and crest apart, to
 * judge a bottom turn, and to pitch the board.
 */
using System;
using GTA.Math;internal enum WaveSection{Unknown,Face,Bottom,Crest}
/// <summary>
/// The middle sample's height within the range, together with its second difference, sets the
/// class; a spread under .18 is too flat and gives Unknown.
/// </summary>
static class SurfWaveSection{internal static WaveSection Classify(float[] h){if(h==null||h.Length!=9){return WaveSection.Unknown;}float lo=float.MaxValue,hi=float.MinValue;foreach(float x in h){if(float.IsNaN(x)||float.IsInfinity(x)){return WaveSection.Unknown;}lo=Math.Min(lo,x);hi=Math.Max(hi,x);}float range=hi-lo;if(range<.18f){return WaveSection.Unknown;}float height=(h[4]-lo)/range;float curve=h[3]+h[5]-2*h[4];if(height<=.32f&&curve>.003f){return WaveSection.Bottom;}if(height>=.78f&&curve<-.003f){return WaveSection.Crest;}return WaveSection.Face;}
/// <summary>
/// Returns −1 when the spread is under .18, otherwise the middle sample's place from 0 to 1.
/// </summary>
internal static float Fraction(float[] h){float lo=float.MaxValue,hi=float.MinValue;foreach(float x in h){lo=Math.Min(lo,x);hi=Math.Max(hi,x);}return hi-lo<.18f?-1:(h[4]-lo)/(hi-lo);}
/// <summary>
/// Needs at least .6 units moved within 2200 ms and a drop of .08 in that fraction.
/// </summary>
internal static bool CanBottom(bool armed,int elapsed,float distanceSquared,float entryFraction,float currentFraction){return armed&&elapsed>=0&&elapsed<=2200&&distanceSquared>=.36f&&entryFraction-currentFraction>=.08f;}
/// <summary>
/// A nose .5 above the tail with half-length 1 gives atan2(.5, 2), about 14°.
/// </summary>
internal static float Pitch(float nose,float tail,float halfLength){if(float.IsNaN(nose)||float.IsNaN(tail)||float.IsInfinity(nose)||float.IsInfinity(tail)||halfLength<.1f){return 0f;}return Math.Max(-25f,Math.Min(25f,(float)(Math.Atan2(nose-tail,2*halfLength)*180/Math.PI)));}
internal static float Smooth(float t){t=Math.Max(0f,Math.Min(1f,t));return t*t*(3f-2f*t);}}
