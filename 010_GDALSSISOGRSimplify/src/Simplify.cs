/*
 * Simplifies the geometry in each pipeline row, reading well-known binary from a blob column,
 * simplifying it with OGR and writing the result back into that same column. At design time a
 * Tolerance property is added with a default of zero. Validation rejects the component unless the
 * first input column is an image blob. PreExecute caches the tolerance before any rows are
 * transformed.
 */
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;

namespace GDALSSIS.OGR.Simplify
{
    [DtsPipelineComponent(
        DisplayName = "OGR Simplify",
        ComponentType = ComponentType.Transform)]
    public class Simplify : GDALSSIS.Core.OGRTransformationBase
    {
        /// <summary>
        /// Tolerance cached once by PreExecute so that transform does not have to look it up in the
        /// property collection for every row.
        /// </summary>
        private double tolerance;

        #region Initialize Design-Time Properties and Metadata
        public override void ProvideComponentProperties()
        {
            // Let the framework add its standard properties
            base.ProvideComponentProperties();

            // Add new "Tolerance" metadata property
            IDTSCustomProperty100 tolerance = this.ComponentMetaData.CustomPropertyCollection.New();
            tolerance.Name = "Tolerance";
            tolerance.Description = "Tolerance";
            // Stored as a double because PreExecute unboxes it with a double cast, and any other
            // stored type would throw there.
            tolerance.Value = 0d;
        }
        #endregion

        #region Validate the Component
        public override DTSValidationStatus Validate()
        {
            // Start by letting the base component do its validation
            DTSValidationStatus status = base.Validate();
            bool cancel;
            // The type check runs only when base validation passed, and it looks only at the first
            // input column.
            if (status == DTSValidationStatus.VS_ISVALID)
            {
                // Check the data type of the input column
                if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType !=
                    Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_IMAGE)
                {
                    ComponentMetaData.FireError(0, ComponentMetaData.Name,
                        "Invalid input column data type", string.Empty, 0, out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }
            return status;
        }
        #endregion
        public override void PreExecute()
        {
            base.PreExecute();
            tolerance = (double)ComponentMetaData.CustomPropertyCollection["Tolerance"].Value;
        }

        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            byte[] wkb = new byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            // GetBlobData returns its own array, which replaces the one allocated above.
            wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);

            OSGeo.OGR.Geometry geom = OSGeo.OGR.Geometry.CreateFromWkb(wkb);

            geom = geom.Simplify(tolerance);

            wkb = new byte[geom.WkbSize()];
            geom.ExportToWkb(wkb);

            // The column is cleared first because AddBlobData appends, so the original bytes would
            // otherwise stay in front of the simplified geometry.
            buffer.ResetBlobData(inputColumnBufferIndex);
            buffer.AddBlobData(inputColumnBufferIndex, wkb);

            buffer.DirectRow(defaultOutputId);
        }
    }
}
