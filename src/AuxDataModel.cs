namespace TeltaBex
{
    /// <summary>
    /// One extra reading of a device, shown in the extras drawer while Show is set.
    /// </summary>
    public class AuxDataModel
    {
        public bool Show { get; set; }
        public int Qc { get; set; }
        public string QcText { get; set; }
        public string QcText2 { get; set; }
        public string Text { get; set; }
        public string ImageText { get; set; }
        public string Image { get; set; }
        public string ImageColor { get; set; }

        /// <summary>
        /// How the extras drawer shows the reading.
        /// </summary>
        public override string ToString()
        {
            return Text + ": " + QcText;
        }
    }
}
