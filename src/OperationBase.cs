/*
 * Runs one protocol operation as a list of units, each either a starting step without a handler or
 * a step waiting for a matching frame. Next picks the unit that applies to the current state and
 * ReceivedFrame, runs its Func, and returns the command to send, if any. Operations whose units
 * all have handlers are services: they are idle until a frame matches. Frames that arrive while a
 * service is busy are postponed and replayed once it is Queued again. Timers for replies are set
 * up and cleared through TimeoutManager, keyed by TimeoutId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZWave.Layers;
using ZWave.Enums;
using ZWave.Exceptions;

namespace ZWave
{
    public class OperationBase
    {
        /// <summary>
        /// Shared by all instances so each new operation gets the next Id.
        /// </summary>
        private static int counter = 0;

        public int Id { get; set; }

        public byte SessionId { get; set; }

        public bool IsRunningExclusive { get; set; }

        public Dictionary<byte, OperationBase> DeferredPulseList { get; set; }

        public Guid TimeoutId { get; set; }

        /// <summary>
        /// XmlIgnore keeps delegates and runtime state out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Action<OperationBase> CompletedCallback;

        [System.Xml.Serialization.XmlIgnore]
        public bool IsUnitCanceled { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Action<OperationBase> ProgressCallback;

        public string UniqueCategory { get; set; }

        public List<OperationUnit> OperationUnits { get; set; }
        public List<CompletedOperationUnit> CompletedOperationUnits { get; set; }

        public List<MacroOperationUnit> MacroOperationUnits { get; set; }
        public List<CompletedMacroOperationUnit> CompletedMacroOperationUnits { get; set; }




    

        [System.Xml.Serialization.XmlIgnore]
        public IDataFrame ReceivedFrame { get; set; }
        /// <summary>
        /// Frames that would restart a service while it is running. Replayed in arrival order once
        /// the state returns to Queued; more than 100 makes GetNextOperationUnit throw.
        /// </summary>
        Queue<IDataFrame> PostponedFrames { get; set; }


        /// <summary>
        /// Volatile because the state is read and written by both the session flow and timeout
        /// handling.
        /// </summary>
        volatile OperationStates mState;
        [System.Xml.Serialization.XmlIgnore]
        internal OperationStates State 
        {
            get { return mState; }
            set
            {
                mState = value;

                
            }
        }

        public TimeoutManager TimeoutManager { get; set; }

        public OperationBase()
        {
            // Ids run 1, 2, … up to Int32.MaxValue − 1. The next increment reaches MaxValue and
            // resets to 0, so that operation gets Id 0 and numbering restarts from 1.
            if (++counter == Int32.MaxValue)
            {
                counter = 0;
            }

            this.Id = OperationBase.counter;


            OperationUnits = new List<OperationUnit>();
            CompletedOperationUnits = new List<CompletedOperationUnit>();

            MacroOperationUnits = new List<MacroOperationUnit>();
            CompletedMacroOperationUnits = new List<CompletedMacroOperationUnit>();

            PostponedFrames = new Queue<IDataFrame>();
            DeferredPulseList = new Dictionary<byte, OperationBase>();


            this.State = OperationStates.Queued;


        }


        /// <summary>
        /// CreateInstance runs before CreateWorkflow, so a subclass's workflow can use whatever its
        /// instance setup created.
        /// </summary>
        protected void Initialize()
        {
            CreateInstance();
            CreateWorkflow();
        }

        protected virtual void CreateWorkflow()
        {
        }

        protected virtual void CreateInstance()
        {
        }

        /// <summary>
        /// Logs the concrete type name and marks the operation Failed.
        /// </summary>
        protected virtual void OnTimeoutExpired()
        {


            Utils.Tools._writeDebugDiagnosticMessage(this.GetType().Name, true, true);
            this.State = OperationStates.Failed;


        }


        protected virtual void SetStateFailed(OperationUnit ou)
        {

            State = OperationStates.Failed;
            
        }

        /// <summary>
        /// Logs type, Id and SessionId padded to two digits. For example, a SessionId of 5 prints
        /// as "05".
        /// </summary>
        protected virtual void SetStateCompleted(OperationUnit ou)
        {
            this.State = OperationStates.Completed;
            Utils.Tools._writeDebugDiagnosticMessage(string.Format("{0}:{1}^{2}", this.GetType().Name, this.Id, this.SessionId.ToString("00")), true, true);



        }

        protected virtual void SetStateQueued(OperationUnit ou)
        {
            this.State = OperationStates.Queued;
        }

        /// <summary>
        /// The RunThen states let a unit's Func finish the operation yet still send its command.
        /// HandleOperationUnit converts them to Completed or Failed after returning the message.
        /// </summary>
        protected virtual void SetStateRunThenCompleted(OperationUnit ou)
        {
            State = OperationStates.RunThenCompleted;
        }

        protected virtual void SetStateRunThenFailed(OperationUnit ou)
        {
            State = OperationStates.RunThenFailed;
        }


        public Boolean IsCompleted
        {
            get { return this.State == OperationStates.Completed; }
        }



        /// <summary>
        /// Returns null when no unit applies or the chosen unit yields no command.
        /// </summary>
        public CommandMessage Next()
        {
            CommandMessage commandMessage = null;

            OperationUnit ou = GetNextOperationUnit();

            if (ou != null)
            {
                commandMessage = HandleOperationUnit(ou);
            }

            return commandMessage;

        }



        private CommandMessage HandleOperationUnit(OperationUnit ou)
        {
            CommandMessage commandMessage = null;
            


            if (ou.CommandHandler != null)
            {
                // A reply-waiting unit with TearDown stops the timer started for its request
                // before its Func runs.
                if (ou.TimerAction == TimerActions.TearDown)
                {
                    this.TimeoutManager.ClearTimer(this.TimeoutId);
                }


            }

            // Captured before Func runs, so a Func that marks the frame handled does not stop its
            // own command here. A frame handled earlier suppresses the send but still lets the
            // timer and state steps run.
            Boolean isFrameHandled = ReceivedFrame != null && ReceivedFrame.IsHandled;
            
            
            if (ou.Func != null)
                ou.Func(ou);


            if (!IsUnitCanceled && ou.CommandMessage != null)
            {
                // A Func that sets Completed, Failed or Queued sends nothing. For example,
                // SetStateCompleted yields no message, while SetStateRunThenCompleted returns the
                // message and then becomes Completed.
                if (this.State != OperationStates.Completed && this.State != OperationStates.Failed && this.State != OperationStates.Queued)
                {
                    if (!isFrameHandled)
                            commandMessage = ou.CommandMessage;
                   
                    
                    
                    // A zero duration means no timer even with SetUp.
                    if (ou.TimerAction == TimerActions.SetUp && ou.TimerDuration != System.TimeSpan.Zero)
                     {
                        OperationTimeout timeout = new OperationTimeout(ou.CommandMessage, ou.TimerDuration, ou.TimerExpiredAction);
                        this.TimeoutId = timeout.Id;

                        this.TimeoutManager.SetUpTimer(timeout);
                        
                        
                     }
                    if (this.State == OperationStates.RunThenCompleted)
                    {
                        this.State = OperationStates.Completed;
                    }
                else if (this.State == OperationStates.RunThenFailed)
                    {
                        this.State = OperationStates.Failed;
                    }
                }
            
            }

            return commandMessage;
        }




        /// <summary>
        /// True when every unit has a handler, including when there are no units. Such an operation
        /// has no starting step and is driven only by frames.
        /// </summary>
        public bool IsService
        {
            get
            {

                return this.OperationUnits.FirstOrDefault(x => x.CommandHandler == null) == null;

            }
        
        }


        private OperationUnit GetNextOperationUnit()
        {
            OperationUnit result = null;

            // Guards against unbounded growth of the postponed queue.
            if (PostponedFrames.Count > 100)
            {
                throw new OperationException("Too many postponed frames");
            }
            if (IsService)
            {
                if (ReceivedFrame != null)
                {
                    result = this.OperationUnits.FirstOrDefault(x => x.CommandHandler != null && x.CommandHandler.WaitingFor(this.ReceivedFrame));

                    if (result != null)
                    {
                        // Unit 0 is the service's trigger. A new trigger while Running is queued
                        // for later instead of disturbing the current exchange.
                        if (this.State == OperationStates.Running && this.OperationUnits.IndexOf(result) == 0)
                        {
                            PostponedFrames.Enqueue(this.ReceivedFrame);
                            Utils.Tools._writeDebugDiagnosticMessage("SERVICE recived frame while operation running", true, true, 2);

                            result = null;
                        }
                        else if (this.State == OperationStates.Queued && this.OperationUnits.IndexOf(result) > 0)
                        {
                            Utils.Tools._writeDebugDiagnosticMessage("SERVICE got unexpected frame", true, true, 2);

                            result = null;
                        }
                        else if (this.State == OperationStates.Queued && this.OperationUnits.IndexOf(result) == 0)
                        {
                            this.State = OperationStates.Running;
                        }
                    }
                }



                // Replay only happens when no live frame is pending. Dequeued frames that match no
                // unit are dropped, and the first match of any unit switches to Running.
                if (ReceivedFrame == null && PostponedFrames.Count > 0 && this.State == OperationStates.Queued)
                {
                    while (PostponedFrames.Count > 0)
                    {
                        this.ReceivedFrame = PostponedFrames.Dequeue();


                        result = this.OperationUnits.FirstOrDefault(x => x.CommandHandler != null && x.CommandHandler.WaitingFor(this.ReceivedFrame));

                        if (result != null)
                        {
                            this.State = OperationStates.Running;
                            break;
                        }

                    }
                }
            }
            else 
            {
                if (this.State == OperationStates.Queued)
                {
                    // First is guaranteed to find a unit here, since a non-service has at least
                    // one unit without a handler.
                    result = this.OperationUnits.First(x => x.CommandHandler == null);
                    this.State = OperationStates.Running;

                }
                else if (this.State == OperationStates.Running)
                {
                    // While Running, only a frame matching some handler advances the operation.
                    // Otherwise nothing is returned.
                    if (ReceivedFrame != null)
                    {
                        result = this.OperationUnits.FirstOrDefault(x => x.CommandHandler != null && x.CommandHandler.WaitingFor(this.ReceivedFrame));

                    }

                }
            }
            return result;
        }

        internal OperationBase NextAfterDefferedQueueHandled()
        {
            return null;
        }

        /// <summary>
        /// Gives, one a call, the Operation of each CompletedMacroOperationUnit whose
        /// CompletedOperation has completed, after running the unit's Func; each unit leaves the
        /// list once used. Returns null when none is left to start.
        /// </summary>
        internal OperationBase NextAfterOperationCompleted()
        {
            var unit = this.CompletedMacroOperationUnits.FirstOrDefault(x => x.CompletedOperation.IsCompleted);
            if (unit == null)
            {
                return null;
            }

            this.CompletedMacroOperationUnits.Remove(unit);
            if (unit.Func != null)
            {
                unit.Func(unit);
            }
            return unit.Operation;
        }
    }
}
