/*
 * Turns binary geometry into text in an SSIS data flow: a Unicode WKT column is added to the
 * regular output, validation requires the first input column to hold image data, and transform
 * decodes each row's WKB with OGR, writes its WKT and directs the row to the default output.
 */
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;

using GDALSSIS.Core;

using OSGeo.OGR;

namespace GDALSSIS.OGR.ExportToWKT
{
    [DtsPipelineComponent(
        DisplayName = "OGR ExportToWKT",
        ComponentType = ComponentType.Transform
    )]
    public class ExportToWKT : OGRTransformationBase
    {
        public override void ProvideComponentProperties()
        {
            base.ProvideComponentProperties();

            // Takes whichever of the first two outputs is not the error output, so the WKT column
            // never lands on error rows.
            IDTSOutput100 output = ComponentMetaData.OutputCollection[0].IsErrorOut ? ComponentMetaData.OutputCollection[1] : ComponentMetaData.OutputCollection[0];

            IDTSOutputColumn100 wkt = output.OutputColumnCollection.New();
            wkt.Name = "WKT";
            wkt.Description = "WKT";
            // NTEXT with zero length is unbounded Unicode text, so long WKT strings fit.
            wkt.SetDataTypeProperties(DataType.DT_NTEXT, 0, 0, 0, 0);
        }

        public override DTSValidationStatus Validate()
        {
            var status = base.Validate();
            if (status != DTSValidationStatus.VS_ISVALID)
                return status;

            bool cancel;
            // Only the first input column is checked, because transform reads it as a blob.
            if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
            {
                ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type", string.Empty, 0, out cancel);
                return DTSValidationStatus.VS_ISBROKEN;
            }

            return status;
        }

        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            // The whole blob is read from offset zero as the WKB input.
            var b = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            b = buffer.GetBlobData(inputColumnBufferIndex, 0, b.Length);

            Geometry g = Geometry.CreateFromWkb(b);

            string wkt;
            g.ExportToWkt(out wkt);

            buffer.SetString(outputColumnBufferIndex, wkt);
            buffer.DirectRow(defaultOutputId);
        }
    }
}
