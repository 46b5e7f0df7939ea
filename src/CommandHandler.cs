/*
 * Decides whether an incoming frame belongs to an operation step. The header must equal GetHeader
 * byte for byte. CalculateProperties then lets a subclass read values from the frame, and every
 * added condition must also return true.
 */
using System;
using System.Collections.Generic;

using ZWave.Layers;


namespace ZWave
{
    public class CommandHandler
    {


        [System.Xml.Serialization.XmlIgnore]
        public OperationTimeout Timeout { get; set; }

        List<Func<CommandHandler, Boolean>> conditions = new List<Func<CommandHandler, Boolean>>();


        protected virtual byte[] GetHeader()
        {
            return null;
        }

        public byte[] Header
        {
            get
            {
                return GetHeader();
            }
        }

        public bool WaitingFor(IDataFrame receivedValue)
        {
            var result = false;
            // The base GetHeader returns null, so a plain CommandHandler never matches. The header
            // lengths must also be equal.
            if (Header != null && receivedValue.Header != null && Header.Length == receivedValue.Header.Length)
            {

                result = true;
                for (int i = 0; i < Header.Length; i++)
                {
                    // XOR is zero only for equal bytes. The loop checks every byte rather than
                    // stopping at the first difference.
                    result &= (Header[i] ^ receivedValue.Header[i]) == 0;
                    
                }

                
            
            }
            

            if (result)
            {
                // Runs before the conditions so they can inspect properties it sets from the
                // frame.
                CalculateProperties(receivedValue);

                foreach (var condition in conditions)
                {
                    result &= condition(this);
                }
            }
            return result;
        }
        protected virtual Boolean CalculateProperties(IDataFrame receivedValue)
        {
            return true;    
        }

        public void AddCondition(Func<CommandHandler, Boolean> func)
        {
            conditions.Add(func);

        }

        public void ClearConditions()
        {
            this.conditions.Clear();
        }
    }
}
