/*
 * Base class for a synchronous SSIS transform that hands each row's geometry, held in the input's
 * first column, to a subclass's transform and routes failures by that column's error disposition.
 * ProvideComponentProperties builds one input and two outputs that share its buffer: a default
 * output and an error output. Validate then requires the input to have a column. PreExecute stores
 * the buffer indexes and output IDs that ProcessInput reads on every row, so it must run before
 * ProcessInput.
 */
using System;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace GDALSSIS.Core
{
    public abstract class OGRTransformationBase : PipelineComponent
    {
        private int inputColumnBufferIndex;
        private int outputColumnBufferIndex;
        private int defaultOutputId;
        private int errorOutputId;

        /// <summary>
        /// Called once per row, with the buffer on that row; the output index is -1 when the
        /// default output has no column. After a successful call ProcessInput directs nothing, so
        /// transform decides whether, and how often, the row is sent on.
        /// </summary>
        public abstract void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex);

        public override void ProvideComponentProperties()
        {
            base.ProvideComponentProperties();
            // Lets the input column carry the ErrorRowDisposition that ProcessInput branches on.
            ComponentMetaData.UsesDispositions = true;

            IDTSInput100 input = ComponentMetaData.InputCollection.New();
            input.Name = "Input";

            // Both outputs share one exclusion group, so each row goes to the one that transform directs it to.
            IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
            output.Name = "Output";
            output.SynchronousInputID = input.ID;
            output.ExclusionGroup = 1;

            IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection.New();
            errorOutput.Name = "Error Output";
            errorOutput.IsErrorOut = true;
            errorOutput.SynchronousInputID = input.ID;
            errorOutput.ExclusionGroup = 1;
        }

        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus status = base.Validate();
            // A status the base class already found broken is returned unchanged.
            if (status == DTSValidationStatus.VS_ISVALID && ComponentMetaData.InputCollection[0].InputColumnCollection.Count == 0)
            {
                bool cancel;
                ComponentMetaData.FireError(0, ComponentMetaData.Name, "No input column selected", string.Empty, 0, out cancel);
                return DTSValidationStatus.VS_ISBROKEN;
            }
            return status;
        }

        public override void PreExecute()
        {
            base.PreExecute();
            IDTSInput100 input = ComponentMetaData.InputCollection[0];
            // Only the first input column is read, as the geometry.
            inputColumnBufferIndex = BufferManager.FindColumnByLineageID(input.Buffer, input.InputColumnCollection[0].LineageID);
            foreach (IDTSOutput100 output in ComponentMetaData.OutputCollection)
            {
                if (output.IsErrorOut)
                {
                    errorOutputId = output.ID;
                }
                else
                {
                    defaultOutputId = output.ID;
                    // Looked up in the input's buffer because the output is synchronous and shares
                    // it.
                    outputColumnBufferIndex = output.OutputColumnCollection.Count == 0 ? -1
                        : BufferManager.FindColumnByLineageID(input.Buffer, output.OutputColumnCollection[0].LineageID);
                }
            }
        }

        public override void ProcessInput(int inputID, PipelineBuffer buffer)
        {
            // This column's disposition alone decides what happens to any failing row.
            IDTSInputColumn100 geometry = ComponentMetaData.InputCollection[0].InputColumnCollection[0];
            while (buffer.NextRow())
            {
                try
                {
                    transform(ref buffer, defaultOutputId, inputColumnBufferIndex, outputColumnBufferIndex);
                }
                catch (Exception e) when (geometry.ErrorRowDisposition == DTSRowDisposition.RD_RedirectRow)
                {
                    // The filters are tried in order; a redirect sends the row to the error output
                    // with the exception's HRESULT and the geometry column as the error column.
                    buffer.DirectErrorRow(errorOutputId, e.HResult, geometry.LineageID);
                }
                catch (Exception) when (geometry.ErrorRowDisposition == DTSRowDisposition.RD_IgnoreFailure)
                {
                    // Ignore sends the row on with its columns as transform left them.
                    buffer.DirectRow(defaultOutputId);
                }
                catch (Exception e)
                {
                    bool cancel;
                    ComponentMetaData.FireError(e.HResult, ComponentMetaData.Name, e.Message, string.Empty, 0, out cancel);
                    // Any other disposition reports the error and rethrows, so the remaining rows
                    // are not processed.
                    throw;
                }
            }
        }
    }
}
