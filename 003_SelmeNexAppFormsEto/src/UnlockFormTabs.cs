namespace SelmeNex.AppForms.Eto
{
    /// <summary>
    /// Tab order of the unlock form's controls.
    /// </summary>
    public enum UnlockFormTabs
    {
        PasswordInput,
        OkBtn,
        Cancel
    }
}
