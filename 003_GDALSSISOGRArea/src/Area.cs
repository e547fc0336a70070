/*
 * Computes the area of a geometry stored as well-known binary in the first input column, using
 * OGR, and writes it to an added double "Area" output column. ProvideComponentProperties creates
 * that column, Validate requires the first input column to be DT_IMAGE, and transform converts the
 * buffer's current row.
 */
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using GDALSSIS.Core;
using OSGeo.OGR;
using Microsoft.SqlServer.Server;

namespace GDALSSIS.OGR.Area
{
  [DtsPipelineComponent(DisplayName = "OGR Area", ComponentType = ComponentType.Transform)]
  public class Area : GDALSSIS.Core.OGRTransformationBase
  {
    public override void ProvideComponentProperties()
    {
      base.ProvideComponentProperties();

      IDTSOutput100 Output;

      // The column must not land on the error output, so output 1 is used when output 0 is the
      // error output.
      if (base.ComponentMetaData.OutputCollection[0].IsErrorOut)
        Output = base.ComponentMetaData.OutputCollection[1];
      else
        Output = base.ComponentMetaData.OutputCollection[0];

      IDTSOutputColumn100 column = Output.OutputColumnCollection.New();
      column.Name = "Area";
      column.Description = "Area";
      // DT_R8 is an 8-byte float, matching the double that transform stores with SetDouble.
      column.SetDataTypeProperties(DataType.DT_R8, 0, 0, 0, 0);
    }

    public override DTSValidationStatus Validate()
    {
      DTSValidationStatus status = base.Validate();

      // Only the first input column's type is checked, and only when base validation passed.
      if (status == DTSValidationStatus.VS_ISVALID)
        if (base.ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
        {
          bool cancel;
          base.ComponentMetaData.FireError(0, base.ComponentMetaData.Name, "Invalid input column data type", string.Empty, 0, out cancel);
          return DTSValidationStatus.VS_ISBROKEN;
        }

      return status;
    }

    public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
    {
      // The array is sized to the whole blob, and GetBlobData reads from offset 0 to fill it.
      byte[] wkb = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
      wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);
      OSGeo.OGR.Geometry geom = OSGeo.OGR.Geometry.CreateFromWkb(wkb);
      double val = geom.GetArea();
      buffer.SetDouble(outputColumnBufferIndex, val);
      // The row is sent to the output whose ID the caller passes.
      buffer.DirectRow(defaultOutputId);
    }
  }
}
