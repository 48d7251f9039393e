namespace TeltaBex
{
    public class ArmRequest
    {
        public int AccountID { get; set; }
        public string SessionID { get; set; }
        public int DBID { get; set; }
        public bool Arm { get; set; }
    }
}
