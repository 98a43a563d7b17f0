namespace Azure.Image.Processing
{
    /// <summary>
    /// A peak of a histogram: its bin and its count.
    /// </summary>
    public class Peaks
    {
        public int index;
        public int value;

        public Peaks(int index, int value)
        {
            this.index = index;
            this.value = value;
        }
    }
}
