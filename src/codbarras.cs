using System.Data;

namespace Nfe
{
    /// <summary>
    /// Typed dataset for the DANFE report's CodigoBar table: the access key's barcode as PNG bytes.
    /// </summary>
    public class codbarras : DataSet
    {
        public codbarras()
        {
            DataTable table = Tables.Add("CodigoBar");
            table.Columns.Add("Codigo", typeof(string));
            table.Columns.Add("Imagem", typeof(byte[]));
        }
    }
}
