/*
 * Replaces each row's geometry blob, read as WKB, with the WKB of its convex hull computed by OGR,
 * then directs the row to the default output, after validation confirms the first input column
 * holds blob data.
 */
using System;

using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

using GDALSSIS.Core;

namespace GDALSSIS.OGR.ConvexHull
{
    [DtsPipelineComponent(DisplayName = "OGR Convex Hull", ComponentType = ComponentType.Transform)]
    public class ConvexHull : OGRTransformationBase
    {
        public override DTSValidationStatus Validate()
        {
            bool cancel;
            DTSValidationStatus vs = base.Validate();

            // The column type is checked only when base validation passed; any other status is
            // returned unchanged.
            if (vs == DTSValidationStatus.VS_ISVALID)
            {
                if (base.ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
                {
                    base.ComponentMetaData.FireError(0, base.ComponentMetaData.Name, "Invalid input column data type",
                        String.Empty, 0, out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }
            return vs;
        }

        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            byte[] geomBytes = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            geomBytes = buffer.GetBlobData(inputColumnBufferIndex, 0, geomBytes.Length);

            OSGeo.OGR.Geometry g = OSGeo.OGR.Geometry.CreateFromWkb(geomBytes);
            g = g.ConvexHull();

            // Sizing by WkbSize lets ExportToWkb fill the array exactly.
            geomBytes = new byte[g.WkbSize()];
            g.ExportToWkb(geomBytes);

            // Resetting first makes AddBlobData replace the input column's old geometry rather
            // than append to it.
            buffer.ResetBlobData(inputColumnBufferIndex);
            buffer.AddBlobData(inputColumnBufferIndex, geomBytes);

            buffer.DirectRow(defaultOutputId);
        }
    }
}
