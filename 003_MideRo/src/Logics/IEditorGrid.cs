/*
 * Converts an object to and from a flat float array for editor grids.
 */
namespace MideRo.Logics
{
    public interface IEditorGrid
    {
        float[] EditorReturnAsArray();

        void EditorSetValuesFromArray(float[] arr);
    }
}
