/*
 * Lets catalog code request a redraw without depending on a concrete window type.
 */
namespace ItemCatalog
{
    public interface IEditorWindow
    {
        void Repaint();
    }
}
