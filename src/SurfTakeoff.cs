/*
 * Gates the takeoff on paddling, a wave seen recently, speed, angle and a cooldown.
 */
using System;
/// <summary>
/// A negative lastWave means no wave yet; the minimum speed is .45 on a longboard and .65
/// otherwise.
/// </summary>
static class SurfTakeoff{internal const float MaxAngle=55;internal static bool WaveLost(int now,int lastWave){return lastWave<0||now-lastWave>800;}internal static bool Ready(bool paddling,bool wave,float speed,float angle,int now,int cooldownUntil,bool longboard=false){return paddling&wave&&now>=cooldownUntil&&!float.IsNaN(angle)&&!float.IsInfinity(angle)&&Math.Abs(angle)<=MaxAngle&&speed>(longboard?.45f:.65f);}}
