/*
 * Converts binary geometries to KML text, one row at a time, as a pipeline transform. Setup adds a
 * "KML" text column to the regular output, and validation requires the first input column to be a
 * blob. For each row, transform parses the WKB blob with OGR, writes the KML string into the
 * output column and sends the row to the default output.
 */
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using OSGeo.OGR;
using GDALSSIS.Core;

namespace GDALSSIS.OGR.ExportToKML
{
    [DtsPipelineComponent(DisplayName = "OGR ExportToKML", ComponentType = ComponentType.Transform)]
    public class ExportToKML : OGRTransformationBase
    {
        public override void ProvideComponentProperties()
        {
            base.ProvideComponentProperties();
            IDTSOutput100 output;
            // The error output can be at either position, so the column goes on whichever output
            // is not the error output.
            if (ComponentMetaData.OutputCollection[0].IsErrorOut)
                output = ComponentMetaData.OutputCollection[1];
            else
                output = ComponentMetaData.OutputCollection[0];

            IDTSOutputColumn100 outCol = output.OutputColumnCollection.New();
            outCol.Name = "KML";
            outCol.Description = "KML";
            // DT_NTEXT takes zero length, precision, scale and code page because it holds
            // unbounded Unicode text.
            outCol.SetDataTypeProperties(DataType.DT_NTEXT, 0, 0, 0, 0);
        }
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus validationStatus = base.Validate();
            bool cancel;

            // The type is checked only after base validation passes.
            if (validationStatus == DTSValidationStatus.VS_ISVALID &&
                (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE))
            {
                ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type", string.Empty, 0, out cancel);
                return DTSValidationStatus.VS_ISBROKEN;
            }

            return validationStatus;
        }
        
        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            byte[] wkb = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];

            // The whole blob is read from offset 0.
            wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);

            Geometry geom = Geometry.CreateFromWkb(wkb);

            // Null is passed for the optional export argument.
            var kml = geom.ExportToKML(null);
                        
            buffer.SetString(outputColumnBufferIndex, kml);
            
            buffer.DirectRow(defaultOutputId);
        }
    }
}
