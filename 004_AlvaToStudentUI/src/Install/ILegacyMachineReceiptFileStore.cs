/*
 * Reads, writes new, and deletes the raw bytes of the legacy migration receipt.
 */
namespace AlvaTo.Student.UI.Install;

internal interface ILegacyMachineReceiptFileStore
{
    byte[] Read();
    void WriteNew(byte[] contents);
    void Delete();
}
