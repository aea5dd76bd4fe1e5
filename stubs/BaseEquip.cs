// Stand-in for the host program's equipment framework (Zenrolor.Equips), which loads the providers
// and can't be had here: only the members that the providers use.
namespace Zenrolor.Equips
{
    public abstract class BaseEquip
    {
        public bool State { get; set; }

        public Connection.EquipMain Main { get; set; } = new Connection.EquipMain();

        public abstract bool Open();

        public abstract bool Read(string block, int start, int len, out object[] buff);

        public abstract bool Write(int block, int start, object[] buff);

        public abstract void Close();
    }
}

namespace Zenrolor.Equips.Connection
{
    /// <summary>
    /// The equipment's settings as the host hands them in
    /// </summary>
    public class EquipMain
    {
        public object ConnType { get; set; }
    }
}

namespace Zenrolor.Equips.Connection.Net
{
    /// <summary>
    /// Network connection settings
    /// </summary>
    public class ConnType
    {
        public string IP { get; set; }
    }
}
