using System;
using System.Collections.Generic;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KeyboardHook
{
    /// <summary>
    /// The program's commands. Shift_F1 to Shift_F12 must stay consecutive and in order, and the
    /// A5H commands keep the ids 50, 51 and 52 that their system hotkeys are registered with.
    /// </summary>
    public enum Command
    {
        Undefined = 0,
        None = Undefined,
        ShowAnotation,
        CursorMode,
        PenFountain,
        PenHightlighter,
        PenMarker,
        PenBrush,
        PenChalk,
        PenWidth1,
        PenWidth2,
        PenWidth3,
        PenWidth4,
        PenWidth5,
        EraserSmall,
        EraserLarge,
        ShapeLine,
        ShapeEllipse,
        ShapeRectangle,
        ShapeArrow,
        ShapeDoubleArrow,
        HorizontalText,
        Clear,
        Undo,
        WhiteBoard,
        BlackBoard,
        AnswerBoard,
        Webcam,
        WebcamSetting,
        Lazer,
        ScreenShot,
        ScreenRecorder,
        ScreenRecorderStartStop,
        ScreenRecorderPauseResume,
        Magnifier,
        Delete,
        Escape,
        Settings,
        Shift_F1,
        Shift_F2,
        Shift_F3,
        Shift_F4,
        Shift_F5,
        Shift_F6,
        Shift_F7,
        Shift_F8,
        Shift_F9,
        Shift_F10,
        Shift_F11,
        Shift_F12,
        A5H_A = 50,
        A5H_B = 51,
        A5H_Del = 52,
        CloudWhiteboard,
        MinMaximize
    }

    public enum StartResult
    {
        AsUserSuccess,
        AsUserError,
        AsAdminSuccess,
        AsAdminDenined,
        AsAdminError,
        AsAdminTimeout
    }

    /// <summary>
    /// The content of KeySetting.json.
    /// </summary>
    public class SaveObject
    {
        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        public Dictionary<Command, Key[]> SettingTable { get; set; }
    }
}
