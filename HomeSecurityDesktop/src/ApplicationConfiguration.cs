namespace HomeSecurityDesktop;

/// <summary>
/// The WinForms start-up settings; newer frameworks generate this class, net48 has it written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
