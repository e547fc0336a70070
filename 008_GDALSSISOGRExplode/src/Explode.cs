/*
 * Splits multipart geometries, read as WKB from the first input column, into one output row per
 * part, while single-part geometries pass through unchanged. Validate requires that column to hold
 * blob (DT_IMAGE) data. transform then rewrites the blob in place before directing each row to the
 * default output.
 */
using System;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;
using OSGeo.OGR;
using GDALSSIS.Core;

namespace GDALSSIS.OGR.Explode
{
    [DtsPipelineComponent(DisplayName = "OGR Explode", ComponentType = ComponentType.Transform)]
    public class Explode : OGRTransformationBase
    {
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus baseStatus = base.Validate();
            if (baseStatus == DTSValidationStatus.VS_ISVALID)
            {
                // This is only checked when base validation passes. A non-blob first input column
                // marks the component broken, since transform reads that column as WKB.
                if (ComponentMetaData.InputCollection[0].InputColumnCollection[0].DataType != DataType.DT_IMAGE)
                {
                    bool cancel;
                    ComponentMetaData.FireError(0, ComponentMetaData.Name, "Invalid input column data type", String.Empty, 0, out cancel);
                    return DTSValidationStatus.VS_ISBROKEN;
                }
            }
            return baseStatus;
        }

        public override void transform(ref PipelineBuffer buffer, int defaultOutputId, int inputColumnBufferIndex, int outputColumnBufferIndex)
        {
            Byte[] wkb = new Byte[buffer.GetBlobLength(inputColumnBufferIndex)];
            // The blob length sizes the read, so the whole WKB is fetched starting at offset 0.
            wkb = buffer.GetBlobData(inputColumnBufferIndex, 0, wkb.Length);
            Geometry geom = Geometry.CreateFromWkb(wkb);

            if (isMultipart(geom))
            {
                for (int i = 0; i < geom.GetGeometryCount(); i++)
                {
                    Geometry gref = geom.GetGeometryRef(i);
                    wkb = new Byte[gref.WkbSize()];
                    gref.ExportToWkb(wkb);
                    // The same buffer row is rewritten and directed once per part. For example, a
                    // three-part multipolygon is directed three times, each time carrying one
                    // part's WKB in the input column.
                    buffer.ResetBlobData(inputColumnBufferIndex);
                    buffer.AddBlobData(inputColumnBufferIndex, wkb);
                    buffer.DirectRow(defaultOutputId);
                }
            }
            else
            {
                buffer.DirectRow(defaultOutputId);
            }
        }

        /// <summary>
        /// Collection types in both 2D and 2.5D count as multipart. Every other type, including a
        /// single polygon, returns false.
        /// </summary>
        public bool isMultipart(Geometry geom)
        {
            wkbGeometryType geomType = geom.GetGeometryType();
            switch (geomType)
            {
                case wkbGeometryType.wkbMultiPoint:
                    return true;
                case wkbGeometryType.wkbMultiLineString:
                    return true;
                case wkbGeometryType.wkbMultiPolygon:
                    return true;
                case wkbGeometryType.wkbGeometryCollection:
                    return true;
                case wkbGeometryType.wkbMultiPoint25D:
                    return true;
                case wkbGeometryType.wkbMultiLineString25D:
                    return true;
                case wkbGeometryType.wkbMultiPolygon25D:
                    return true;
                case wkbGeometryType.wkbGeometryCollection25D:
                    return true;
            }
            return false;
        }
    }
}
