/*
 * Two kinds of sheet document: Form 7 and the cell register.
 */
namespace ZenroZo.Cartogram.Ui
{
    internal enum SheetDocumentKind
    {
        Form7,

        CellRegister
    }
}
