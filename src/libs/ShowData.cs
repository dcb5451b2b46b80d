namespace VelbeDor.libs
{
    /// <summary>
    /// The snapshot GloveShowLink sends to the hand viewer as JSON; the member names are the JSON
    /// names.
    /// </summary>
    public class ShowData
    {
        public byte language;
        public string LeftSerialNumber;
        public string RightSerialNumber;
        public bool min_max_flag;
        public double[] left_offset_data;
        public double[] right_offset_data;
        public float[] left_angle_data;
        public float[] right_angle_data;
        public double[] left_min_data;
        public double[] right_min_data;
        public double[] left_max_data;
        public double[] right_max_data;
        public double[] left_runtime_data;
        public double[] right_runtime_data;
        public string left_version;
        public string right_version;
    }
}
