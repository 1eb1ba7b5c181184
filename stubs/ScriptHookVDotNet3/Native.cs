// Stand-in of the game's script API (ScriptHookVDotNet v3): GTA.Native, written from its callers.
// Natives answer from the stand-in world in World.Natives.cs; only the hashes that src/ calls are listed.
using System;
using GTA.Math;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE = 0x377906D8A31E5586,
        PLAY_ANIMAL_VOCALIZATION = 0xEE066C7006C49C0A,
        SET_PED_CAN_LEG_IK = 0x73518ECE2485412B,
        ACTIVATE_PHYSICS = 1,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 2,
        ATTACH_ENTITY_TO_ENTITY = 3,
        BEGIN_SCALEFORM_MOVIE_METHOD = 4,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 5,
        CALCULATE_TRAVEL_DISTANCE_BETWEEN_POINTS = 6,
        CLEAR_ENTITY_LAST_DAMAGE_ENTITY = 7,
        CLEAR_PED_TASKS = 8,
        CLEAR_PED_TASKS_IMMEDIATELY = 9,
        DISABLE_CONTROL_ACTION = 10,
        DOES_PARTICLE_FX_LOOPED_EXIST = 11,
        DRAW_SCALEFORM_MOVIE_FULLSCREEN = 12,
        DRAW_TEXTURED_POLY = 13,
        END_SCALEFORM_MOVIE_METHOD = 14,
        END_TEXT_COMMAND_DISPLAY_TEXT = 15,
        FREEZE_ENTITY_POSITION = 16,
        GET_ANIM_DURATION = 17,
        GET_CLOSEST_OBJECT_OF_TYPE = 18,
        GET_CLOSEST_VEHICLE_NODE_WITH_HEADING = 19,
        GET_CONTROL_NORMAL = 20,
        GET_CURRENT_WEBPAGE_ID = 21,
        GET_CURRENT_WEBSITE_ID = 22,
        GET_ENTITY_ANIM_CURRENT_TIME = 23,
        GET_ENTITY_ANIM_TOTAL_TIME = 24,
        GET_ENTITY_BONE_INDEX_BY_NAME = 25,
        GET_ENTITY_PROOFS = 26,
        GET_ENTITY_VELOCITY = 27,
        GET_GAMEPLAY_CAM_RELATIVE_HEADING = 28,
        GET_GROUND_Z_FOR_3D_COORD = 29,
        GET_INTERIOR_AT_COORDS = 30,
        GET_MODEL_DIMENSIONS = 31,
        GET_NAME_OF_ZONE = 32,
        GET_NUMBER_OF_THREADS_RUNNING_THE_SCRIPT_WITH_THIS_HASH = 33,
        GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS = 34,
        GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS = 35,
        GET_PED_BONE_COORDS = 36,
        GET_SHAPE_TEST_RESULT = 37,
        GET_WATER_HEIGHT = 38,
        GET_WORLD_POSITION_OF_ENTITY_BONE = 39,
        HAS_ANIM_DICT_LOADED = 40,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY = 41,
        HAS_SCALEFORM_MOVIE_LOADED = 42,
        HAS_STREAMED_TEXTURE_DICT_LOADED = 43,
        IS_ANY_SPEECH_PLAYING = 44,
        IS_ANY_VEHICLE_NEAR_POINT = 45,
        IS_ENTITY_ATTACHED = 46,
        IS_ENTITY_ATTACHED_TO_ANY_PED = 47,
        IS_ENTITY_ATTACHED_TO_ENTITY = 48,
        IS_ENTITY_DEAD = 49,
        IS_ENTITY_IN_WATER = 50,
        IS_ENTITY_ON_SCREEN = 51,
        IS_ENTITY_PLAYING_ANIM = 52,
        IS_ENTITY_STATIC = 53,
        IS_PED_DEAD_OR_DYING = 54,
        IS_PED_IN_ANY_VEHICLE = 55,
        IS_PED_IN_VEHICLE = 56,
        IS_PED_JUMPING = 57,
        IS_PED_SWIMMING_UNDER_WATER = 58,
        IS_PLAYER_SWITCH_IN_PROGRESS = 59,
        IS_POINT_ON_ROAD = 60,
        IS_POSITION_OCCUPIED = 61,
        IS_SPHERE_VISIBLE = 62,
        IS_THIS_MODEL_A_CAR = 63,
        IS_VEHICLE_A_CONVERTIBLE = 64,
        PLAY_FACIAL_ANIM = 65,
        PLAY_PAIN = 66,
        PLAY_PED_AMBIENT_SPEECH_NATIVE = 67,
        PLAY_PED_AMBIENT_SPEECH_WITH_VOICE_NATIVE = 68,
        REQUEST_ANIM_DICT = 69,
        REQUEST_SCALEFORM_MOVIE_INSTANCE = 70,
        REQUEST_STREAMED_TEXTURE_DICT = 71,
        RESET_ENTITY_ALPHA = 72,
        RESURRECT_PED = 73,
        REVIVE_INJURED_PED = 74,
        SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL = 75,
        SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT = 76,
        SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT = 77,
        SCALEFORM_MOVIE_METHOD_ADD_PARAM_TEXTURE_NAME_STRING = 78,
        SET_BLIP_SPRITE = 79,
        SET_ENTITY_ALPHA = 80,
        SET_ENTITY_ANIM_CURRENT_TIME = 81,
        SET_ENTITY_ANIM_SPEED = 82,
        SET_ENTITY_COLLISION = 83,
        SET_ENTITY_COORDS_NO_OFFSET = 84,
        SET_ENTITY_DYNAMIC = 85,
        SET_ENTITY_HAS_GRAVITY = 86,
        SET_ENTITY_PROOFS = 87,
        SET_ENTITY_QUATERNION = 88,
        SET_ENTITY_ROTATION = 89,
        SET_ENTITY_VELOCITY = 90,
        SET_GAMEPLAY_CAM_RELATIVE_HEADING = 91,
        SET_NEW_WAYPOINT = 92,
        SET_PARTICLE_FX_LOOPED_OFFSETS = 93,
        SET_PARTICLE_FX_LOOPED_SCALE = 94,
        SET_PED_CAN_RAGDOLL = 95,
        SET_PED_DEFAULT_COMPONENT_VARIATION = 96,
        SET_PED_DIES_INSTANTLY_IN_WATER = 97,
        SET_PED_DIES_IN_WATER = 98,
        SET_PED_DIES_WHEN_INJURED = 99,
        SET_PED_INTO_VEHICLE = 100,
        SET_PED_RANDOM_COMPONENT_VARIATION = 101,
        SET_PED_TO_RAGDOLL = 102,
        SET_SCALEFORM_MOVIE_AS_NO_LONGER_NEEDED = 103,
        SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED = 104,
        SET_TEXT_COLOUR = 105,
        SET_TEXT_FONT = 106,
        SET_TEXT_OUTLINE = 107,
        SET_TEXT_SCALE = 108,
        SET_VEHICLE_ENGINE_ON = 109,
        SET_VEHICLE_HANDBRAKE = 110,
        SET_VEHICLE_ON_GROUND_PROPERLY = 111,
        SHOW_HEADING_INDICATOR_ON_BLIP = 112,
        START_SHAPE_TEST_LOS_PROBE = 113,
        STOP_ANIM_TASK = 114,
        STOP_PARTICLE_FX_LOOPED = 115,
        TASK_ENTER_VEHICLE = 116,
        TASK_FOLLOW_NAV_MESH_TO_COORD = 117,
        TASK_FOLLOW_TO_OFFSET_OF_ENTITY = 118,
        TASK_GO_STRAIGHT_TO_COORD = 119,
        TASK_GO_TO_COORD_ANY_MEANS = 120,
        TASK_JUMP = 121,
        TASK_LEAVE_VEHICLE = 122,
        TASK_PLAY_ANIM = 123,
        TASK_STAND_STILL = 124,
        TASK_TURN_PED_TO_FACE_ENTITY = 125,
        TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE = 126,
        TASK_VEHICLE_DRIVE_WANDER = 127,
        TASK_VEHICLE_TEMP_ACTION = 128,
        TASK_WANDER_STANDARD = 129,
    }

    public class InputArgument
    {
        internal object Value;

        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(uint value) { return new InputArgument((int)value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(double value) { return new InputArgument((float)value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value == null ? 0 : value.Handle); }
    }

    public sealed class OutputArgument : InputArgument
    {
        public OutputArgument() : base(null) { }
        public OutputArgument(object initial) : base(initial) { }

        internal void SetResult(object value) { Value = value; }

        public T GetResult<T>() { return Function.Convert<T>(Value); }
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) { Sim.Call(hash, arguments); }

        public static T Call<T>(Hash hash, params InputArgument[] arguments) { return Convert<T>(Sim.Call(hash, arguments)); }

        internal static T Convert<T>(object value)
        {
            if (typeof(T) == typeof(Vector3)) return (T)(object)(value is Vector3 ? (Vector3)value : Vector3.Zero);
            if (typeof(T) == typeof(string)) return (T)(object)(value as string);
            if (value == null) return default(T);
            if (typeof(T) == typeof(bool)) return (T)(object)(value is bool ? (bool)value : System.Convert.ToDouble(value) != 0);
            if (value is bool) value = (bool)value ? 1 : 0;
            return (T)System.Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
