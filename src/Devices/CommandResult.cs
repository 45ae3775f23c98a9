/*
 * Two small result holders: CommandResult pairs an HTTP status code with response text and counts
 * as a success only when the code is OK, and RmytDecodeResult carries one decoded wind reading.
 */
using System.Net;

namespace CytaRix.Devices
{
    public class CommandResult
    {
        public HttpStatusCode Result { get; set; }
        public string Response { get; set; }

        public bool IsSuccess
        {
            get
            {
                return Result == HttpStatusCode.OK;
            }
        }

        /// <summary>
        /// Defaults to InternalServerError, so a result stays a failure until a caller sets OK.
        /// </summary>
        public CommandResult(HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        {
            Result = statusCode;
            Response = string.Empty;
        }
    }

    public class RmytDecodeResult
    {
        public bool IsDecoded { get; set; }
        public int SyncIndx { get; set; }
        public int WindSpeed { get; set; }
        public double WindDir { get; set; }

        public RmytDecodeResult()
        {
            IsDecoded = false;
            SyncIndx = 0;
            WindSpeed = 0;
            WindDir = 0;
        }
    }
}
