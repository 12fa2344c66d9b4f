/*
 * Holds one saved login profile as public fields with starting defaults, and Clone returns a new
 * Account with every field copied; all fields are strings, ints or floats, so the copy shares
 * nothing mutable with the source.
 */
namespace L2LoginManager
{
    public class Account
    {
        public string Description = "";
        public string Login = "";
        public string Password = "";
        public string ExePath = "";
        public string Args = "";
        public int StartDelayMs = 6000;
        public int KeyDelayMs = 45;
        public int FocusTabs = 0;
        public int SendMethod = 0;
        public float ClickX = -1;
        public float ClickY = -1;

        public Account Clone()
        {
            return new Account
            {
                Description = Description,
                Login = Login,
                Password = Password,
                ExePath = ExePath,
                Args = Args,
                StartDelayMs = StartDelayMs,
                KeyDelayMs = KeyDelayMs,
                FocusTabs = FocusTabs,
                SendMethod = SendMethod,
                ClickX = ClickX,
                ClickY = ClickY
            };
        }
    }
}
