using System.Windows.Controls;
using System.Windows.Input;

namespace QuabeDor.Samples
{
    /// <summary>
    /// The tray balloon for a new message: who sent it and what. A click opens that chat.
    /// </summary>
    public partial class FancyBalloon : UserControl
    {
        private ChatWindow.Msg _msg;

        public FancyBalloon(ChatWindow.Msg msg)
        {
            InitializeComponent();
            _msg = msg;
            fromBlock.Text = Controller.Thrift.TranslateClient(msg.idfrom);
            textBlock.Text = msg.text;
        }
        void balloon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Window1 main = Controller.Windows.GetMainWindow();
            main.OpenChatWindow(_msg.idfrom);
            main.MyNotifyIcon.CloseBalloon();
        }
    }
}
