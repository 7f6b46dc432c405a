/*
 * Writes trained multiclass and regression models to a binary file and reads them back. Save
 * dispatches on the model's runtime type to a writer that emits a shared header (magic, version,
 * kind byte) followed by that model's counts and weights. Each loader reads the header, rejects a
 * file whose kind differs from the one it loads, and then reads fields in exactly the order they
 * were written. Loaders return null instead of throwing for a missing file, a header mismatch or
 * any read error, while Save lets I/O errors propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Binary persistence for the first-principles ML models.
    ///
    /// <para>
    /// Format (little-endian):
    /// </para>
    /// <code>
    ///   int32  magic   = 0x4D505331
    ///   int32  version = 1
    ///   uint8  modelKind  (1 = multiclass, 2 = regression)
    /// </code>
    /// <para>
    /// For multiclass:
    /// </para>
    /// <code>
    ///   int32 featureCount
    ///   int32 modelCount
    ///   For each model:
    ///     LPString label
    ///     int32 weightCount
    ///     float32[weightCount] weights
    /// </code>
    /// <para>
    /// For regression:
    /// </para>
    /// <code>
    ///   int32 featureCount
    ///   int32 weightCount
    ///   float32[weightCount] weights
    ///   float32 labelMean
    ///   float32 labelStdDev
    /// </code>
    /// </summary>
    internal static class FirstPrinciplesModelPersistence
    {
        /// <summary>
        /// Stored after the version; it lets each loader refuse a file written for the other model
        /// kind.
        /// </summary>
        private enum ModelKind : byte
        {
            Multiclass = 1,
            Regression = 2
        }

        /// <summary>
        /// Loaders accept only this exact magic and version, so a file carrying any other values
        /// loads as null.
        /// </summary>
        private const int Magic = 0x4D505331;
        private const int Version = 1;

        public static void Save(string path, object model)
        {
            // A null or empty path or a null model is ignored without writing anything; any other
            // unsupported type throws.
            if (string.IsNullOrEmpty(path) || model == null)
            {
                return;
            }

            switch (model)
            {
                case FirstPrinciplesMulticlassModelData mc:
                    SaveMulticlass(path, mc);
                    break;
                case FirstPrinciplesRegressionModelData reg:
                    SaveRegression(path, reg);
                    break;
                default:
                    throw new NotSupportedException("Unsupported model type: " + model.GetType().FullName);
            }
        }

        public static FirstPrinciplesMulticlassModelData LoadMulticlass(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream))
                {
                    if (!TryReadHeader(reader, ModelKind.Multiclass))
                    {
                        return null;
                    }

                    int featureCount = reader.ReadInt32();
                    // Capacity is clamped at 0; a negative count simply runs the loop zero times.
                    int modelCount = reader.ReadInt32();
                    var model = new FirstPrinciplesMulticlassModelData
                    {
                        FeatureCount = featureCount,
                        Models = new List<FirstPrinciplesBinaryModel>(Math.Max(0, modelCount))
                    };
                    for (int i = 0; i < modelCount; i++)
                    {
                        // ReadString expects the length-prefixed UTF-8 form that
                        // BinaryWriter.Write(string) produces in SaveMulticlass.
                        string label = reader.ReadString();
                        int weightCount = reader.ReadInt32();
                        // A negative weightCount makes this allocation throw, and the catch below
                        // turns that into null, as it does for a truncated file.
                        var weights = new float[weightCount];
                        for (int j = 0; j < weightCount; j++)
                        {
                            weights[j] = reader.ReadSingle();
                        }

                        model.Models.Add(new FirstPrinciplesBinaryModel
                        {
                            Label = label,
                            Weights = weights
                        });
                    }

                    return model;
                }
            }
            catch
            {
                // Any failure while reading, including end of stream, yields null, so a partly
                // built model is never returned.
                return null;
            }
        }

        public static FirstPrinciplesRegressionModelData LoadRegression(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream))
                {
                    if (!TryReadHeader(reader, ModelKind.Regression))
                    {
                        return null;
                    }

                    int featureCount = reader.ReadInt32();
                    int weightCount = reader.ReadInt32();
                    var weights = new float[weightCount];
                    for (int i = 0; i < weightCount; i++)
                    {
                        weights[i] = reader.ReadSingle();
                    }

                    // Mean and standard deviation follow the weights, in the order SaveRegression
                    // writes them.
                    float labelMean = reader.ReadSingle();
                    float labelStdDev = reader.ReadSingle();

                    return new FirstPrinciplesRegressionModelData
                    {
                        FeatureCount = featureCount,
                        Weights = weights,
                        LabelMean = labelMean,
                        LabelStdDev = labelStdDev
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        private static void SaveMulticlass(string path, FirstPrinciplesMulticlassModelData model)
        {
            // FileMode.Create overwrites an existing file, and FileShare.None blocks other opens
            // while it is being written.
            using (var stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream))
            {
                WriteHeader(writer, ModelKind.Multiclass);
                writer.Write(model?.FeatureCount ?? 0);

                var models = model?.Models ?? new List<FirstPrinciplesBinaryModel>();
                writer.Write(models.Count);

                foreach (var binaryModel in models)
                {
                    // Null entries are written as an empty label and zero weights, so the layout
                    // stays readable by LoadMulticlass.
                    writer.Write(binaryModel?.Label ?? string.Empty);
                    var weights = binaryModel?.Weights ?? Array.Empty<float>();
                    writer.Write(weights.Length);
                    foreach (var weight in weights)
                    {
                        writer.Write(weight);
                    }
                }
            }
        }

        private static void SaveRegression(string path, FirstPrinciplesRegressionModelData model)
        {
            using (var stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream))
            {
                WriteHeader(writer, ModelKind.Regression);
                writer.Write(model?.FeatureCount ?? 0);

                var weights = model?.Weights ?? Array.Empty<float>();
                writer.Write(weights.Length);
                foreach (var weight in weights)
                {
                    writer.Write(weight);
                }

                writer.Write(model?.LabelMean ?? 0f);
                // Defaults 0 and 1 match the property initializers of
                // FirstPrinciplesRegressionModelData.
                writer.Write(model?.LabelStdDev ?? 1f);
            }
        }

        private static void WriteHeader(BinaryWriter writer, ModelKind kind)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write((byte)kind);
        }

        private static bool TryReadHeader(BinaryReader reader, ModelKind expectedKind)
        {
            try
            {
                // Fields are checked in the order WriteHeader emits them, and the first mismatch
                // stops reading.
                int magic = reader.ReadInt32();
                if (magic != Magic)
                {
                    return false;
                }

                int version = reader.ReadInt32();
                if (version != Version)
                {
                    return false;
                }

                ModelKind actualKind = (ModelKind)reader.ReadByte();
                return actualKind == expectedKind;
            }
            catch
            {
                // A file shorter than the header makes a read throw, which is reported as a
                // mismatch.
                return false;
            }
        }
    }
}
