/*
 * Reads a geometry stored as WKB in a binary input column, replaces it with the geometry's
 * boundary, and sends the row to the default output. Validate extends the base checks by requiring
 * the first input column to be DT_IMAGE, the type the blob calls in transform read.
 */
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using GDALSSIS.Core;
using OSGeo.OGR;

namespace GDALSSIS.OGR.Boundary
{
    [DtsPipelineComponent(DisplayName = "OGR Boundary", ComponentType = ComponentType.Transform)]
    public class Boundary : OGRTransformationBase
    {
        /// <summary>
        /// The type check runs only after base validation passes; otherwise the base status is
        /// returned unchanged.
        /// </summary>
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus result = base.Validate();
            bool cancel;
            if (result == DTSValidationStatus.VS_ISVALID)
            {
                // So the component has been validated, but this type
                // must be binary.
                if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
                {
                    // If the input column type is incorrect, log an
                    // error and return a suitable status.
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type",
                                                string.Empty, 0, out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }
            return result;
        }


        /// <summary>
        /// The result goes back into the input column's own buffer slot, replacing the original WKB
        /// in place.
        /// </summary>
        public override void transform(ref PipelineBuffer buffer, int defaultOutputId,
                                       int inputColumnBufferIndex, int outputColumnBufferIndex)
        {

            // The blob length sets how many bytes GetBlobData reads from offset 0, so the whole
            // WKB is fetched.
            byte[] input = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            input = buffer.GetBlobData(inputColumnBufferIndex, 0, input.Length);
            
            var geom = Geometry.CreateFromWkb(input);
            
            //calculate boundary
            geom = geom.Boundary();
            
            // WkbSize gives the exact byte count that ExportToWkb fills.
            var output = new byte[geom.WkbSize()];
            geom.ExportToWkb(output);
            
            // AddBlobData appends, so without this reset the new WKB would follow the old bytes.
            buffer.ResetBlobData(inputColumnBufferIndex); // delete current data
            buffer.AddBlobData(inputColumnBufferIndex, output); // upload new data
            buffer.DirectRow(defaultOutputId);
        }

    }

}
