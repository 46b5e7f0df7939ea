/*
 * Turns asynchronous execution into a blocking call. Execute installs a callback that signals an
 * AutoResetEvent, starts the operation, and waits until completion signals it.
 */
using System;
using System.Threading;
using ZWave.Exceptions;
using ZWave.Layers.Session;


namespace ZWave.Layers
{
    public class SessionLayerSync
    {



        readonly SessionClient SessionClient;
       
        /// <summary>
        /// Auto-reset, so each completion releases exactly one waiting Execute.
        /// </summary>
        AutoResetEvent lockHandler = new AutoResetEvent(false);

        public SessionLayerSync(SessionClient sessionClient)
        {


            SessionClient = sessionClient;
        }



        public void Execute(OperationBase operation)
        {
            // Replaces any CompletedCallback already on the operation.
            operation.CompletedCallback = CompletedFunc;
                   

          


            SessionClient.ExecuteAsync(operation);

            Boolean result = lockHandler.WaitOne();

            if (!result){
                RequestTimeoutException.Throw();
            }

        }
      
        private void CompletedFunc(OperationBase operation)
        {

            lockHandler.Set();

        }





    }
}
