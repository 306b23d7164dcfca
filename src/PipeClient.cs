/*
 * Wraps the write end of an anonymous pipe, opened from a handle string the parent process passes
 * in, so this process can send one text line per message back to it. CreateWritePipe must succeed
 * before WriteValue is used, because WriteValue relies on the writer that it builds. Both methods
 * log any failure and return false instead of throwing.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace IxdaZo
{
    public class PipeClient
    {
        /// <summary>
        ///  Pipe IO Handle
        /// </summary>
        private PipeStream stream;

        /// <summary>
        /// Pipe Streamwriter Handle
        /// </summary>
        private StreamWriter sw;

        #region Pipe IO 
        /// <summary>
        /// Create pipe IO  
        /// </summary>
        public bool CreateWritePipe(string handle)
        {
            // If opening the handle fails, both fields stay null; a later WriteValue then fails at
            // its AutoFlush step and returns false.
            try
            {
                // The stream is opened for output only, matching its role as the writer side of
                // the parent's pipe.
                this.stream = new AnonymousPipeClientStream(PipeDirection.Out, handle);
                this.sw = new StreamWriter(this.stream);
            }
            catch (Exception e)
            {
                BRLog.Log.Write(e.Message);
                return false;
            }

            return true;
        }
     
        /// <summary>
        /// Write value for pipe
        /// </summary>
        public bool WriteValue(string message)
        {
            string err = string.Empty;
            try
            {
                // AutoFlush is set on every call so each WriteLine is pushed through at once;
                // otherwise a message could sit in the writer's buffer unseen by the reader. A
                // null writer also ends up in this catch.
                sw.AutoFlush = true;
            }
            catch (Exception e)
            {
                BRLog.Log.Write("sw.AutoFlush Exception=" + e.Message);
                return false;
            }

            try
            {
                // Messages are framed by line breaks, so a message that itself contains a line
                // break arrives as several lines.
                sw.WriteLine(message);
            }
            catch (ObjectDisposedException e)
            {
                // Each failure type gets its own log text, but all of them return false, and the
                // caller in Program then ends the process.
                err = string.Format("The Pipe is Closed={0}", e.Message);
                BRLog.Log.Write(err);
                return false;
            }
            catch (NotSupportedException e)
            {
                err = string.Format("The Pipe does not support Write operations={0}", e.Message);
                BRLog.Log.Write(err);
                return false;
            }
            catch (System.IO.IOException e)
            {
                err = string.Format("The pipe is broken or another I/O error occurred.={0}", e.Message);
                BRLog.Log.Write(err);
                return false;
            }
            catch (Exception e)
            {
                err = string.Format("Other exception occured={0}", e.Message);
                BRLog.Log.Write(err);
                return false;
            }

            return true;
        }
        #endregion
    
    }

}
