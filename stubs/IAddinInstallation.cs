// Stand-in for the Vantage host's add-in contract, which the host program ships and which cannot be had here.
// It holds only the members that the add-in implements and the host calls.
namespace Evritra.Vantage.Addin
{
    public interface IAddinInstallation
    {
        void Install(string previousVersion);
        void Uninstall();
    }
}
