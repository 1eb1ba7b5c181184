/*
 * Gives smoothstep curves over progress t for the duck-dive roll and sink.
 */
using System;
/// <summary>
/// Roll eases from 0 to 180° over t .16–.36 and back over .7–.9; Sink peaks at .1 when t is .5.
/// </summary>
static class SurfWavePass{internal const int TurtleMs=3200;internal static float Smooth(float a,float b,float t){float x=Math.Max(0f,Math.Min(1f,(t-a)/(b-a)));return x*x*(3f-2f*x);}internal static float Roll(float t){return 180f*(Smooth(.16f,.36f,t)-Smooth(.7f,.9f,t));}internal static float Sink(float t){return .1f*(float)Math.Pow(Math.Sin(Math.PI*Math.Max(0,Math.Min(1,t))),2);}}
