/*
 * Drives the session layer through TestStack: a test queues operations, reads what the fake frame
 * layer was given to write with Next, feeds received frames in with Receive, and waits for
 * operations to end. A Next(300) that returns null, or a 300 ms wait that times out, is how a test
 * shows that nothing was sent or that nothing ended. Positive waits use 2000 ms. Each test gets a
 * fresh stack through the field initializer, so sequence numbers and queues start anew for each
 * one.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using ZWave.Layers;
using ZWave.Layers.Session;

namespace ZWave.Tests
{
    /// <summary>
    /// A service: the trigger 0x10 sends 0x20, the frame 0x11 makes it Queued again.
    /// </summary>
    public class ServiceOperation : OperationBase
    {
        /// <summary>
        /// Counts the runs of the trigger unit's Func; J13 reads it to tell a replayed trigger from
        /// a lost one.
        /// </summary>
        public int Triggers;

        public ServiceOperation()
        {
            this.Initialize();
        }

        protected override void CreateWorkflow()
        {
            // On a 0x10 frame the counter is raised and 0x20 is sent.
            this.OperationUnits.Add(new OperationUnit(new TestHandler(0x10), x => this.Triggers++, new TestCommand(0x20)));
            // A 0x11 frame returns the service to Queued without sending anything.
            this.OperationUnits.Add(new OperationUnit(new TestHandler(0x11), this.SetStateQueued, null));
        }
    }

    /// <summary>
    /// One starting unit whose Func ends the operation, with or without sending its command first.
    /// </summary>
    public class OneStepOperation : OperationBase
    {
        public OneStepOperation(CommandMessage command, bool isRunThen)
        {
            Action<OperationUnit> func = this.SetStateCompleted;
            if (isRunThen)
            {
                func = this.SetStateRunThenCompleted;
            }
            // The unit is added here rather than in CreateWorkflow, and it has no handler, so it
            // runs as soon as the operation starts.
            this.OperationUnits.Add(new OperationUnit(null, func, command));
        }
    }

    public class SessionTests
    {
        TestStack stack = new TestStack();

        /// <summary>
        /// The default suits waits for a command that should come; tests pass 300 when they expect
        /// none.
        /// </summary>
        CommandMessage Next(int timeoutMs = 2000)
        {
            return this.stack.FrameLayer.Next(timeoutMs);
        }

        [Fact]
        public void J9_OnlyAReplyMatchingHeaderAndConditionsCompletesTheRequest()
        {
            var operation = new RequestOperation(0x01, 0x02);
            var isAllowed = false;
            // The condition reads the captured flag each time a frame matches the header, so
            // flipping it later changes the outcome.
            operation.Reply.AddCondition(x => isAllowed);
            this.stack.Session.ExecuteAsync(operation);

            var request = this.Next();
            Assert.Same(operation.Request, request);
            // Sequence numbers range from 1 to 126, as J18 shows.
            Assert.InRange(request.SequenceNumber, 1, 126);

            // A different header, a longer header and a header-matching frame that fails the
            // condition must all leave the request running.
            this.stack.FrameLayer.Receive(0, 0x03);
            this.stack.FrameLayer.Receive(0, 0x02, 0x00);
            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.False(operation.WaitEnded(300));

            isAllowed = true;
            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.True(operation.WaitEnded());
            Assert.True(operation.IsCompleted);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J9_UnitThatEndsTheOperationSendsItsCommandOnlyWhenRunThen(bool isRunThen)
        {
            var command = new TestCommand(0x01);
            var operation = new OneStepOperation(command, isRunThen);
            var ended = new ManualResetEventSlim();
            operation.CompletedCallback = x => ended.Set();
            this.stack.Session.ExecuteAsync(operation);

            Assert.True(ended.Wait(2000));
            Assert.True(operation.IsCompleted);
            // SetStateCompleted alone ends the operation without sending, so Next returns null;
            // SetStateRunThenCompleted sends the command as well.
            Assert.Equal(isRunThen ? command : null, this.Next(300));
        }

        [Fact]
        public void J9_SecondOperationOfARunningUniqueCategoryIsDropped()
        {
            var first = new RequestOperation(0x01, 0x02) { UniqueCategory = "get" };
            this.stack.Session.ExecuteAsync(first);
            Assert.Same(first.Request, this.Next());
            var other = new RequestOperation(0x03, 0x04) { UniqueCategory = "set" };
            this.stack.Session.ExecuteAsync(other);
            Assert.Same(other.Request, this.Next());

            // Same category as the still-running first request, so it is dropped and nothing is
            // written.
            this.stack.Session.ExecuteAsync(new RequestOperation(0x05, 0x06) { UniqueCategory = "get" });
            Assert.Null(this.Next(300));

            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.True(first.WaitEnded());
            var third = new RequestOperation(0x07, 0x08) { UniqueCategory = "get" };
            this.stack.Session.ExecuteAsync(third);
            // The third request is the next thing written, which shows the dropped one was not
            // held back and sent later.
            Assert.Same(third.Request, this.Next());
        }

        [Fact]
        public void J10_WithoutAReplyTheOperationFailsThroughItsExpiryAction()
        {
            // A 300 ms timer; no reply is ever fed, so only the expiry can end the operation.
            var operation = new RequestOperation(0x01, 0x02, 300);
            this.stack.Session.ExecuteAsync(operation);
            this.Next();

            // The wait allows well over the 300 ms timeout for the expiry to fire.
            Assert.True(operation.WaitEnded(3000));
            Assert.False(operation.IsCompleted);
            Assert.Equal(1, operation.Expired);
        }

        [Fact]
        public void J10_TearDownReplyClearsTheTimer()
        {
            var operation = new RequestOperation(0x01, 0x02, 400);
            this.stack.Session.ExecuteAsync(operation);
            this.Next();
            this.stack.FrameLayer.Receive(0, 0x02);

            Assert.True(operation.WaitEnded());
            // Twice the 400 ms timeout, so the expiry would have fired by now had TearDown not
            // cleared it.
            Thread.Sleep(800);
            Assert.True(operation.IsCompleted);
            Assert.Equal(0, operation.Expired);
        }

        [Fact]
        public void J11_ExclusiveOperationsOfASessionRunOneAfterTheOther()
        {
            var first = new RequestOperation(0x01, 0x02);
            var second = new RequestOperation(0x03, 0x04);
            this.stack.Session.ExecuteExclusiveAsync(first);
            this.stack.Session.ExecuteExclusiveAsync(second);

            Assert.Same(first.Request, this.Next());
            // The second exclusive request stays unsent until the first completes.
            Assert.Null(this.Next(300));

            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.Same(second.Request, this.Next());
        }

        [Fact]
        public void J12_DeferredOperationWaitsForAPulseOfItsNode()
        {
            var client = this.stack.Session.OpenSession();
            var deferred = new RequestOperation(0x05, 0x06);
            // Deferred for node 9, so it is held back until an operation pulses that node.
            client.ExecuteDeferredAsync(9, deferred);

            var other = new RequestOperation(0x01, 0x02);
            client.ExecuteAsync(other);
            Assert.Same(other.Request, this.Next());
            Assert.Null(this.Next(300));
            Assert.Equal(1, client.GetDeferredOperationsCount(9));

            var pulsing = new RequestOperation(0x03, 0x04);
            // Listing node 9 in the pulse list makes this operation release the deferred one right
            // after its own request goes out.
            pulsing.DeferredPulseList.Add(9, null);
            client.ExecuteAsync(pulsing);
            Assert.Same(pulsing.Request, this.Next());
            Assert.Same(deferred.Request, this.Next());
            Assert.Equal(0, client.GetDeferredOperationsCount(9));
        }

        [Fact]
        public void J12_KeepOpenedHoldsThePulseForLaterDeferredOperations()
        {
            var client = this.stack.Session.OpenSession();
            // KeepOpened keeps node 9 open after a pulse, so a deferred operation queued later is
            // sent at once.
            client.SetDeferredMode(9, DeferredMode.KeepOpened);
            var pulsing = new RequestOperation(0x03, 0x04);
            pulsing.DeferredPulseList.Add(9, null);
            client.ExecuteAsync(pulsing);
            Assert.Same(pulsing.Request, this.Next());
            // Gives the pulse time to take effect before the deferred operation is queued.
            Thread.Sleep(200);

            var deferred = new RequestOperation(0x05, 0x06);
            client.ExecuteDeferredAsync(9, deferred);
            Assert.Same(deferred.Request, this.Next());

            this.stack.FrameLayer.Receive(client.SessionId, 0x04);
            Assert.True(pulsing.WaitEnded());
        }

        [Fact]
        public void J13_ServiceStartsOnItsTriggerAndReplaysATriggerPostponedWhileRunning()
        {
            var service = new ServiceOperation();
            this.stack.Session.ExecuteAsync(service);
            this.stack.FrameLayer.Receive(0, 0x11);
            // A 0x11 before any trigger sends nothing.
            Assert.Null(this.Next(300));

            this.stack.FrameLayer.Receive(0, 0x10);
            Assert.Equal(new byte[] { 0x20 }, this.Next().Header);
            // A second trigger while the service runs is postponed, so nothing is written yet.
            this.stack.FrameLayer.Receive(0, 0x10);
            Assert.Null(this.Next(300));

            // Returning to Queued replays the postponed trigger, which sends 0x20 again and raises
            // Triggers to 2.
            this.stack.FrameLayer.Receive(0, 0x11);
            Assert.Equal(new byte[] { 0x20 }, this.Next().Header);
            Assert.Equal(2, service.Triggers);
        }

        [Fact]
        public void J14_SessionsReachTheFrameLayerAndGetOnlyTheirFrames()
        {
            var client = this.stack.Session.OpenSession();
            var fixedClient = this.stack.Session.OpenSession(200);
            // A fixed session id can be opened only once.
            Assert.Throws<ApplicationException>(() => this.stack.Session.OpenSession(200));

            var operation = new RequestOperation(0x01, 0x02);
            fixedClient.ExecuteAsync(operation);
            this.Next();
            // A matching frame on another session must not reach this operation.
            this.stack.FrameLayer.Receive(client.SessionId, 0x02);
            Assert.False(operation.WaitEnded(300));
            this.stack.FrameLayer.Receive(200, 0x02);
            Assert.True(operation.WaitEnded());

            this.stack.Session.CloseSession(200);
            // The frame layer sees a start for each opened session and a close only for 200, in
            // that order.
            Assert.Equal(new[] { "start " + client.SessionId, "start 200", "close 200" }, this.stack.FrameLayer.Clients);
        }

        [Fact]
        public void J15_BlockingExecuteReturnsOnceTheOperationHasEnded()
        {
            var client = this.stack.Session.OpenSession();
            var operation = new RequestOperation(0x01, 0x02);
            var returned = new ManualResetEventSlim();
            // Execute runs on its own thread because it blocks until the operation ends.
            new Thread(() => { new SessionLayerSync(client).Execute(operation); returned.Set(); }).Start();

            this.Next();
            Assert.False(returned.Wait(300));
            this.stack.FrameLayer.Receive(client.SessionId, 0x02);
            Assert.True(returned.Wait(2000));
            Assert.True(operation.IsCompleted);
        }

        [Fact]
        public void J16_WaitOperationsCompletedIgnoresServicesAndSeesOperationsThatEndedBefore()
        {
            this.stack.Session.ExecuteAsync(new ServiceOperation());
            var operation = new RequestOperation(0x01, 0x02);
            this.stack.Session.ExecuteAsync(operation);
            this.Next();
            // The service keeps running but is not waited on; only the pending request keeps this
            // false.
            Assert.False(this.stack.Manager.WaitOperationsCompleted(300));

            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.True(operation.WaitEnded());
            Thread.Sleep(100);
            // The request already ended before this call, and the wait must still return true.
            Assert.True(this.stack.Manager.WaitOperationsCompleted(2000));
        }

        [Fact]
        public void J17_ClearQueueDropsRunningOperationsAtOnce()
        {
            var operation = new RequestOperation(0x01, 0x02);
            this.stack.Session.ExecuteAsync(operation);
            this.Next();

            this.stack.Session.ClearQueue();
            Assert.True(this.stack.Manager.WaitOperationsCompleted(2000));
            this.stack.FrameLayer.Receive(0, 0x02);
            // After ClearQueue the dropped operation never reaches its completed callback, even on
            // a matching reply.
            Assert.False(operation.WaitEnded(300));
        }

        [Fact]
        public void J17_ClearQueueFreesTheSessionOfADroppedExclusiveOperation()
        {
            this.stack.Session.ExecuteExclusiveAsync(new RequestOperation(0x01, 0x02));
            this.Next();

            this.stack.Session.ClearQueue();
            Assert.True(this.stack.Manager.WaitOperationsCompleted(2000));
            var next = new RequestOperation(0x03, 0x04);
            // The dropped exclusive operation no longer holds the session, so the next one is sent
            // at once.
            this.stack.Session.ExecuteExclusiveAsync(next);
            Assert.Same(next.Request, this.Next());
        }

        [Fact]
        public void J18_SequenceNumbersRunFrom1To126AndStayFixedWithoutAutoIncrement()
        {
            var session = this.stack.Session;
            var numbers = Enumerable.Range(0, 126).Select(x => session.SequenceNumber).ToList();
            // Each read hands out a number and advances it: the first of 126 reads gives 2, the
            // 125th gives 126, and the 126th wraps to 1.
            Assert.Equal(Enumerable.Range(2, 125).Select(x => (byte)x).Append((byte)1), numbers);

            session.IsAutoIncrementSequenceNumber = false;
            var number = session.SequenceNumber;
            // With auto-increment off, repeated reads return the same number.
            Assert.Equal(number, session.SequenceNumber);
        }

        [Fact]
        public void J18_CustomAndNotRequiredMessagesKeepTheirNumber()
        {
            var custom = new RequestOperation(0x01, 0x02);
            custom.Request.IsCustomSequenceNumber = true;
            custom.Request.SequenceNumber = 0x55;
            var notRequired = new RequestOperation(0x03, 0x04);
            notRequired.Request.IsSequenceNumberRequired = false;

            this.stack.Session.ExecuteAsync(custom);
            Assert.Equal(0x55, this.Next().SequenceNumber);
            this.stack.Session.ExecuteAsync(notRequired);
            Assert.Equal(0, this.Next().SequenceNumber);
            // Neither message took a number from the session, so the first read still gives 2, as
            // on a fresh session.
            Assert.Equal(2, this.stack.Session.SequenceNumber);
        }

        [Fact]
        public void J19_FollowUpOperationIsQueuedOnceWhenItsOperationCompletes()
        {
            var first = new RequestOperation(0x01, 0x02);
            var followUp = new RequestOperation(0x07, 0x08);
            var watcher = new RequestOperation(0x03, 0x04);
            var funcRuns = 0;
            // When first completes, the watcher runs the Func once and queues followUp.
            watcher.CompletedMacroOperationUnits.Add(new CompletedMacroOperationUnit(first, x => funcRuns++, followUp));
            this.stack.Session.ExecuteAsync(first);
            this.Next();
            this.stack.Session.ExecuteAsync(watcher);
            this.Next();

            this.stack.FrameLayer.Receive(0, 0x02);
            Assert.Same(followUp.Request, this.Next());
            Assert.Equal(1, funcRuns);

            this.stack.FrameLayer.Receive(0, 0x08);
            Assert.True(followUp.WaitEnded());
            Assert.Null(this.Next(300));
            // The follow-up's own completion does not fire the unit again, so nothing more is
            // written and the count stays 1.
            Assert.Equal(1, funcRuns);
        }
    }
}
