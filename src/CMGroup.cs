namespace TeltaBex
{
    public class CMGroup
    {
        public int GroupID { get; set; }
        public string GroupName { get; set; }

        /// <summary>
        /// Lets a picker show the group by its name.
        /// </summary>
        public override string ToString()
        {
            return GroupName;
        }
    }
}
