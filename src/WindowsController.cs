using System.Collections.Generic;

namespace QuabeDor
{
    /// <summary>
    /// Knows the main window and the open chat windows, one per contact. A chat window leaves the
    /// list when it closes, so opening that contact again makes a new one.
    /// </summary>
    public class WindowsController
    {
        private Window1 _mainwindow;
        private Dictionary<long, ChatWindow> _chatwindows = new Dictionary<long, ChatWindow>();

        public WindowsController(Window1 mainwindow)
        {
            _mainwindow = mainwindow;
        }
        public Window1 GetMainWindow()
        {
            return _mainwindow;
        }
        public ChatWindow GetChatWindow(long userid)
        {
            ChatWindow w = null;
            _chatwindows.TryGetValue(userid, out w);
            return w;
        }
        public void RegisterChatWindow(ChatWindow w, long userid)
        {
            _chatwindows[userid] = w;
            w.Closed += (sender, e) => _chatwindows.Remove(userid);
        }
    }
}
