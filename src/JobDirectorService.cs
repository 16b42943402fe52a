namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Holds no members and is used nowhere in this file.
    /// </summary>
    internal class JobDirectorService
    {
    }
}
