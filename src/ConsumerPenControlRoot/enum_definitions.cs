/*
 * Enumerations shared by the pen control code: log severity, modern standby event codes, the
 * actions a pen button can be assigned, and the pen battery reporting state.
 */
namespace ConsumerPenControlRoot
{
	/// <summary>
	///	Level of Logging
	/// </summary>
	internal enum LogType
	{
		INFO,
		WARN,
		ERROR
	}

	/// <summary>
	/// Backed by ulong, with explicit values, so it can be compared directly with raw event codes.
	/// </summary>
	public enum ModernStandbyEventCase : ulong
	{
		S0Suspend = 0x4,
		S0Resume = 0x7
	}

	/// <summary>
	/// Pen Button Functions.
	/// </summary>
	public enum PenButtonFunction
	{
		/// <summary>
		/// The values are assigned in order from 0, as the trailing comments show; adding a member
		/// in the middle renumbers every later member.
		/// </summary>
		Default,				// 0
		Undo,					// 1
		ShiftKey,				// 2
		ControlKey,				// 3
		AltKey,					// 4
		WindowsKey,				// 5
		TabKey,					// 6
		VolumeUp,				// 7
		VolumeDown,				// 8
		MuteUnmute,				// 9
		PlayPause,				// 10
		RightArrowKey,			// 11
		LeftArrowKey,			// 12
		NewBrowserTab,			// 13
		PreviousPage,			// 14
		NextPage,				// 15
		TakeScreenshot,			// 16
		LaunchTaskManager,		// 17
		SwitchBetweenApps,		// 18
		ShowDesktop,			// 19
		RightClick,				// 20
		DisablePenButton,		// 21
		Scroll,					// 22
		Erase					// 23
	}

	/// <summary>
	///	Battery Status of Eden Pen
	/// </summary>
	public enum PenBatteryState
	{
		DefaultUnknown,					// 0
		BatteryLevelAvaliable,			// 1
		NotCompatible					// 2
	}
}
