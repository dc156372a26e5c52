/*
 * Contract for one uninstall step: a title, messages, selection and availability flags, a reboot
 * flag, and async initialize and execute operations.
 */
using System.Threading.Tasks;


namespace IXRIVIA.Uninstall.Uninstaller
{
    internal interface IUninstallerStep
    {
        string Title { get; }
        string[] Messages { get; set; }
        bool Selected { get; set; }
        bool Enabled { get; set; }
        bool Available { get; set; }
        bool RebootRequired { get; }
        Task Initialize();
        Task Execute();
    }
}
