// Stand-in for the maker's project file library (ZennorioMeasurementProjectFile): not served, so a
// small replacement in the plainest form, a JSON object file: metadata keys (name, rope_height,
// wind_speed, ...) beside "data", the array of samples, e.g.
// {"force":{"val":1234.5,"raw":"+  12.11kN"},"inclino1":{"raw":"..."},"dlen":{"val1":0.1,"val2":null}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingCollect;
using Zennorio.Utils;

namespace ZennorioMeasurementProjectFile
{
    public class ProjectFile
    {
        private JObject root;
        private FileLocker lockedFile;

        private ProjectFile(JObject root)
        {
            this.root = root;
        }

        public static ProjectFile CreateNew() => new ProjectFile(new JObject { ["data"] = new JArray() });

        /// <summary>
        /// Reads the project from the locked file, which it keeps until CloseLockedFile.
        /// </summary>
        public static ProjectFile Load(FileLocker lockedFile)
        {
            using (var stream = lockedFile.SimulateOpen(true, SeekOrigin.Begin))
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return new ProjectFile(JObject.Load(reader)) { lockedFile = lockedFile };
            }
        }

        public void Save()
        {
            using (var stream = lockedFile.SimulateOpen(false, SeekOrigin.Begin))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(root.ToString(Formatting.Indented));
            }
            HasChanged = false;
        }

        /// <summary>
        /// Writes the project as it is now to another file; the project stays unchanged and open.
        /// </summary>
        public void SaveCopyTo(string filePath) => File.WriteAllText(filePath, root.ToString(Formatting.Indented));

        public string FilePath => lockedFile?.FilePath;

        public bool HasChanged { get; private set; }

        public void ClearHasChanged() => HasChanged = false;

        public void CloseLockedFile()
        {
            lockedFile?.Dispose();
            lockedFile = null;
        }

        public bool ContainsKey(string key) => root[key] != null && root[key].Type != JTokenType.Null;

        public double? GetDouble(string key) => ContainsKey(key) ? root.Value<double?>(key) : null;

        public string GetString(string key) => root.Value<string>(key);

        public void SetValue(string key, JToken value)
        {
            root[key] = value;
            HasChanged = true;
        }

        public void Remove(string key)
        {
            if (root.Remove(key)) { HasChanged = true; }
        }

        public JArray GetData() => root["data"] as JArray ?? new JArray();

        internal RinstrumUnits.Units RinstrumForceUnit => Enum.TryParse<RinstrumUnits.Units>(GetString("force_unit"), out var unit) ? unit : RinstrumUnits.Units.kg;

        /// <summary>
        /// The tare of the force in kg.
        /// </summary>
        public float? ForceTara => (float?)GetDouble("force_tara");

        public double? Elasto1HeightM => GetDouble("elasto1_height");

        public double? Elasto2HeightM => GetDouble("elasto2_height");

        private static double? ForceVal(JToken sample) => (sample.GetPropertyValue("force")?.GetPropertyValue("val") as JValue)?.Value<double?>();

        /// <summary>
        /// Old files stored the force with the wrong sign, which shows as a largest force below zero:
        /// then the samples are returned with their force "val" negated (as copies), else as they are.
        /// </summary>
        public static IEnumerable<JToken> OldRinstrumForce_SignFix(JArray data)
        {
            var largestForce = data.Select(ForceVal).Where(val => val.HasValue).OrderByDescending(val => Math.Abs(val.Value)).FirstOrDefault();
            if (!(largestForce < 0)) { return data; }

            return data.Select(sample =>
            {
                var copy = sample.DeepClone();
                if (ForceVal(copy) is double val) { copy["force"]["val"] = -val; }
                return copy;
            }).ToList();
        }

        /// <summary>
        /// The factor between the decoded raw force and the stored (tared) "val": the power of ten
        /// nearest to the median ratio of the samples that have both; 1 when none has.
        /// </summary>
        public static float DetectFMUL(JArray data, float forceTara)
        {
            var ratios = data
                .Select(sample => (val: ForceVal(sample), raw: RinstrumUnits.parseRawForceValue(RinstrumUnits.Units.kN, sample.GetPropertyValue("force")?.Value<string>("raw"), 1)))
                .Where(pair => pair.val.HasValue && !float.IsNaN(pair.raw) && Math.Abs(pair.raw) > 0)
                .Select(pair => Math.Abs((pair.val.Value + forceTara) / pair.raw))
                .Where(ratio => ratio > 0)
                .OrderBy(ratio => ratio)
                .ToList();
            if (ratios.Count == 0) { return 1; }

            return (float)Math.Pow(10, Math.Round(Math.Log10(ratios[ratios.Count / 2])));
        }
    }
}
