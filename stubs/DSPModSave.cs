// Stand-in for DSPModSave, the loader add-on that keeps add-on data inside the game's saves.
// Only the interface that a saving add-on implements; the host plays the add-on's part.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
