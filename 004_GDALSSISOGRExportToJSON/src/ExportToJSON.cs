/*
 * Adds an NTEXT column named JSON to a pipeline transform, requires the first input column to hold
 * binary image data, and, for a row, parses that column's bytes as WKB into an OGR geometry whose
 * JSON export is written to the new column. ProvideComponentProperties sets up the output,
 * Validate checks the input type, and transform does the per-row conversion.
 */
using GDALSSIS.Core;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace GDALSSIS.OGR.ExportToJSON
{
    [DtsPipelineComponent(DisplayName = "OGR ExportToJSON", ComponentType = ComponentType.Transform)]
    public class ExportToJSON : OGRTransformationBase
    {
        public override void ProvideComponentProperties()
        {
            base.ProvideComponentProperties();

            // Config Output
            IDTSOutput100 output;
            // If output 0 is the error output, the JSON column goes on output 1 instead.
            if (ComponentMetaData.OutputCollection[0].IsErrorOut)
            {
                output = ComponentMetaData.OutputCollection[1];
            }
            else
            {
                output = ComponentMetaData.OutputCollection[0];
            }

            var jsonColumn = output.OutputColumnCollection.New();
            jsonColumn.Name = "JSON";
            jsonColumn.Description = "JSON";
            jsonColumn.SetDataTypeProperties(DataType.DT_NTEXT, 0, 0, 0, 0);
        }

        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus status = base.Validate();

            bool cancel;
            // The input type is only checked when base validation passed; otherwise the base
            // status is returned unchanged.
            if (status == DTSValidationStatus.VS_ISVALID)
            {
                if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
                {
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type", string.Empty, 0, out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }

            return status;
        }

        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            // Get the WKB from buffer
            byte[] inputBuffer = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            // The blob is read from offset 0 for its full length from GetBlobLength.
            inputBuffer = buffer.GetBlobData(inputColumnBufferIndex, 0, inputBuffer.Length);

            // Create Geometry from WKB
            OSGeo.OGR.Geometry geom = OSGeo.OGR.Geometry.CreateFromWkb(inputBuffer);

            // Export the geomety to JSON
            string json = geom.ExportToJson(null);

            buffer.SetString(outputColumnBufferIndex, json);

            // The converted row is sent to the output with the id passed in as defaultOutputId.
            buffer.DirectRow(defaultOutputId);
        }
    }
}
