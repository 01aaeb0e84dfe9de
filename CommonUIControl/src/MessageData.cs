namespace CommonUIControl
{
    /// <summary>
    /// One message of the notification popup (NotifyPopupControl): Key names the event that raised it.
    /// </summary>
    public class MessageData
    {
        public MessageData(string key, string caption, string message)
        {
            Key = key;
            Caption = caption;
            Message = message;
        }

        public string Key { get; set; }

        public string Caption { get; set; }

        public string Message { get; set; }
    }
}
