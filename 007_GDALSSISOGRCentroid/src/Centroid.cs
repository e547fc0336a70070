/*
 * Replaces the WKB geometry in each row's first input column with that geometry's centroid, inside
 * an SSIS data-flow transform. Validate requires that column to be a DT_IMAGE blob. transform
 * reads the blob, parses it with OGR, computes the centroid and writes its WKB back into the same
 * buffer column before sending the row on.
 */
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;
using GDALSSIS.Core;
using OSGeo.OGR;


namespace GDALSSIS.OGR.Centroid
{
    [DtsPipelineComponent(DisplayName = "OGR Centroid", ComponentType = ComponentType.Transform)]
    public class Centroid : OGRTransformationBase
    {
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus validationStatus = base.Validate();
            bool cancel;
            // The column type is checked only when the base validation passes; a wrong type fires
            // an error and marks the component broken.
            if (validationStatus == DTSValidationStatus.VS_ISVALID)
            {
                if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_IMAGE)
                {
                    ComponentMetaData.FireError(errorCode: 0, subComponent: ComponentMetaData.Name, description: "Invalid input column data type", helpFile: string.Empty, helpContext: 0, cancel: out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }
            return validationStatus;
        }
        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            byte[] wkb = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            // The length from GetBlobLength makes the read cover the whole blob.
            wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);

            Geometry geo = Geometry.CreateFromWkb(wkb);
            //Get Centroid
            geo = geo.Centroid();

            // Sizing the array with WkbSize lets ExportToWkb fill it exactly.
            wkb = new byte[geo.WkbSize()];
            geo.ExportToWkb(wkb);

            // Resetting first makes the centroid replace the original bytes instead of being
            // appended to them.
            buffer.ResetBlobData(inputColumnBufferIndex);
            buffer.AddBlobData(inputColumnBufferIndex, wkb);

            buffer.DirectRow(defaultOutputId);
        }
    }

}
