/*
 * Times a pump move: a 950 ms animation that adds forward motion, pitch and lift as it plays.
 */
using System;
/// <summary>
/// ForwardDelta takes the change in a smoothstep between 380 and 874 ms, so the frames of one pump
/// add up to 1.5. Pitch dips nose-down to −5° at 228 ms, then rises to 8°.
/// </summary>
static class SurfPump{internal const int AnimationMs=950;internal const int BoostMs=1200;internal const int CooldownMs=1500;internal static float ForwardDelta(float previousMs,float currentMs){return 1.5f*(ExtensionProgress(currentMs)-ExtensionProgress(previousMs));}private static float ExtensionProgress(float elapsed){float start=380;float end=874;float p=Math.Max(0f,Math.Min(1f,(elapsed-start)/(end-start)));return p*p*(3f-2f*p);}internal static float Pitch(int elapsed){if(elapsed<0||elapsed>=AnimationMs){return 0f;}float p=elapsed/(float)AnimationMs;if(p<.48f){return -5f*(float)Math.Pow(Math.Sin(Math.PI*p/.48f),2);}return 8f*(float)Math.Pow(Math.Sin(Math.PI*(p-.48f)/.52f),2);}internal static float Lift(int elapsed){float p=elapsed/(float)AnimationMs;if(p<=.42f||p>=.94f){return 0f;}return .09f*(float)Math.Pow(Math.Sin(Math.PI*(p-.42f)/.52f),2);}internal static float SpeedCap(float boardSpeed){return 7f*boardSpeed+1.5f;}}
