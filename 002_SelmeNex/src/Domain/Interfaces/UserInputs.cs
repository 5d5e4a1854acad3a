/*
 * Plain mutable results of two dialogs: the AppDialogResult exit code plus the entered password,
 * or the domain, username and password.
 */
namespace SelmeNex.Domain.Interfaces
{
    public class AdminActionDialogResult
    {
        public AppDialogResult ExitCode { get; set; }

        public string Password { get; set; }
    }

    public class HttpAuthDialogResult
    {
        public AppDialogResult ExitCode { get; set; }

        public string Domain { get; set; }

        public string Password { get; set; }

        public string Username { get; set; }
    }
}
