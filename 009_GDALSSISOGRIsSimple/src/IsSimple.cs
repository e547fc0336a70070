/*
 * Flags whether each row's geometry is simple, adding the answer as a Boolean column named
 * "Simple". Setup adds that column, and validation insists the first input column is DT_IMAGE. Per
 * row, transform reads that column's WKB bytes, parses them with OGR and writes the result.
 */
using GDALSSIS.Core;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using OSGeo.OGR;

namespace GDALSSIS.OGR.IsSimple
{
  [DtsPipelineComponent(DisplayName = "OGR IsSimple", ComponentType = ComponentType.Transform)]
  public class IsSimple : OGRTransformationBase
  {
    public override void ProvideComponentProperties()
    {
      base.ProvideComponentProperties();

      IDTSOutput100 output;
      // The error output may be listed first, so the column is added to the second output in that
      // case.
      if (ComponentMetaData.OutputCollection[0].IsErrorOut)
      {
        output = ComponentMetaData.OutputCollection[1];
      }
      else
      {
        output = ComponentMetaData.OutputCollection[0];
      }

      IDTSOutputColumn100 outputColumn = output.OutputColumnCollection.New();
      outputColumn.Name = "Simple";
      outputColumn.Description = "Simple";
      outputColumn.SetDataTypeProperties(DataType.DT_BOOL, 0, 0, 0, 0);
    }

    public override DTSValidationStatus Validate()
    {
      DTSValidationStatus result = base.Validate();
      if (result != DTSValidationStatus.VS_ISVALID)
        return result;

      bool cancel;
      // Only the first input column is checked, since transform reads it as a blob.
      if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
      {
        ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type", string.Empty, 0, out cancel);
        return DTSValidationStatus.VS_ISBROKEN;
      }

      return result;
    }

    public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
    {
      byte[] wkb = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
      // Reads from offset 0 for the full blob length, so the whole WKB is parsed.
      wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);
      Geometry geom = Geometry.CreateFromWkb(wkb);
      bool result = geom.IsSimple();
      buffer.SetBoolean(outputColumnBufferIndex, result);
      // Every row goes to the default output.
      buffer.DirectRow(defaultOutputId);
    }
  }
}
