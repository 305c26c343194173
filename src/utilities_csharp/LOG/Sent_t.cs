/*
 * Labels a log entry as transmitted, received or plain text.
 */
using System.Windows.Controls;
using System.Windows.Threading;


namespace utilities_csharp.LOG
{
    public enum Sent_t { TRANSMITTED, RECEIVED, LOGTEXT };
}
