/*
 * Sends feedback text through SignalSender with a "feedback" prefix, and skips empty messages;
 * isBusy reports whether feedbackThread is alive, returning false while it is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Renrilin.Utilities;

namespace Renrilin.Feedback {
    class FeedbackSender {
        private static Thread feedbackThread;

        public static void SendFeedback(String message){
            if (message.Length == 0) return;
            Renrilin.Utilities.SignalSender.SendSignalAsync("feedback"+message);
        }

        public static bool isBusy() {
            if (feedbackThread == null) return false; 
            if (feedbackThread.IsAlive) return true;
            return false;
        }
    }
}
