/*
 * Tells whether a model hash belongs to one of a fixed list of pickup models.
 */
using System;using System.Collections.Generic;using GTA;
/// <summary>
/// The hash of each name is generated on every call and compared in turn.
/// </summary>
static class TruckCargo{internal static bool IsPickup(int hash){foreach(string n in new[]{"bison","bison2","bison3","bobcatxl","sadler","sadler2","sandking","sandking2","rebel","rebel2","bodhi2","picador","ratloader","ratloader2","riata","kamacho","caracara","caracara2","everon","yosemite","yosemite2","yosemite3","waltonl35"}){if(hash==Game.GenerateHash(n)){return true;}}return false;}}
