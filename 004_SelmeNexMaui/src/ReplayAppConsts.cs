/*
 * Holds the user-facing text for the app-lock, jailbreak, exit, quit, password and log-sharing
 * dialogs, plus the log file and export folder names. The class is marked obsolete in favour of
 * IReplayAppConsts or Brand.
 */
using System;

namespace SelmeNex.Maui
{
	[Obsolete("Use IReplayAppConsts or Brand instead")]
	public class ReplayAppConsts
	{
		 
		/// <summary>
		/// The fields are static and not readonly, so any code can change this text at runtime for
		/// every user of the class.
		/// </summary>
		public static string AppLockTitle = "App Self-Lock is required";
		public static string AppLockMessage = "In order to use this application Single App Mode needs to be turned on.";
		public static string OK = "OK";
		public static string JailbreakMessage = "Your device is Jailbreak device or simulator";
		public static string Exit = "Exit";
		public static string SafeExit = "SafeExit";
		public static string EmergencyExit = "Emergency Exit";
		public static string ShareLog = "Share Log";
		public static string ShareDebugTaps = "Share Debug Taps";
		public static string HashedAdminPassword = "HASHED_ADMIN_PASSWORD_PLACEHOLDER";
		public static string HashedQuitPassword = "HASHED_QUIT_PASSWORD_PLACEHOLDER";
		public static string QuitNAPBrowser = "Quit SelmeNex";
		public static string AreYouSure = "Are you sure you want to quit?";
		public static string Cancel = "Cancel";
		public static string Quit = "Quit";
		public static string IncorrectPasswordMessage = "You have entered an incorrect admin password. Please contact an IT administrator for assistance.";
		public static string Retry = "Retry";
		public static string SafeExitMessage = "Are you sure you want to safe exit?";
		public static string EmergencyExitMessage = "Are you sure you want to emergency exit?";
		public static string Yes = "Yes";
		public static string No = "No";
		/// <summary>
		/// FileName and FolderName are used as a log file name and an export folder name rather
		/// than as display text.
		/// </summary>
		public static string FileName = "replay.log";
		public static string FolderName = "Export";
		

	}
}
