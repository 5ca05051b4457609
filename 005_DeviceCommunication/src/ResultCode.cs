namespace DeviceCommunication
{
    /// <summary>
    /// The outcome of a device operation: the device's result code, or a code of the host side
    /// when the device could not be reached. 0 is correct.
    /// </summary>
    public class ResultCode
    {
        public int m_number;

        public ResultCode(int number)
        {
            m_number = number;
        }

        public bool ResultCodeIsCorrect()
        {
            return m_number == 0;
        }

        public override string ToString()
        {
            return string.Format("{0} (0x{0:X4})", m_number);
        }
    }
}
