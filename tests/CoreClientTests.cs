/*
 * Checks CoreClient.createCoreClient with a string model that appends each int message it
 * receives: init's command dispatches 1, update's command for 1 dispatches 10, and the test then
 * dispatches 2 and 3 itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FileQuickie;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using Cmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

public class CoreClientTests
{
    [Fact]
    public void ClientAppliesMessagesInOrderRunsCommandsAndPublishesEvents()
    {
        // The model is the list of messages seen; message 1 asks, through a command, for message 10.
        static Cmd one(Action<FSharpFunc<int, Unit>> run) => ListModule.Singleton(FuncConvert.FromAction(run));
        var events = new List<Tuple<string, string, int>>();
        var disposed = 0;
        var client = CoreClient.createCoreClient<string, string, int>("start",
            FuncConvert.FromFunc<string, Tuple<string, Cmd>>(d => Tuple.Create(d, one(dispatch => dispatch.Invoke(1)))),
            FuncConvert.FromFunc<int, string, Tuple<string, Cmd>>((msg, model) =>
                Tuple.Create(model + "," + msg, msg == 1 ? one(dispatch => dispatch.Invoke(10)) : Cmd.Empty)),
            FuncConvert.FromAction<string>(_ => disposed++));
        // Events is subscribed after init has started, so earlier events may be missed; the test
        // checks only the event for message 3, which comes later.
        Microsoft.FSharp.Control.CommonExtensions.AddToObservable(client.Events, FuncConvert.FromAction<Tuple<string, string, int>>(e => { lock (events) events.Add(e); }));
        // Waits for the chain start → 1 → 10 to finish before dispatching 2 and 3, so the expected
        // order does not depend on when commands run.
        SpinWait.SpinUntil(() => client.Model == "start,1,10", 5000);
        client.Dispatch(2);
        client.Dispatch(3);
        SpinWait.SpinUntil(() => client.Model.Split(',').Length == 5, 5000);
        Assert.Equal("start,1,10,2,3", client.Model);
        Assert.True(SpinWait.SpinUntil(() => { lock (events) return events.Contains(Tuple.Create("start,1,10,2", "start,1,10,2,3", 3)); }, 5000));
        client.Dispose();
        // A second Dispose must not run the dispose function again, so disposed stays at 1.
        client.Dispose();
        Assert.Equal(1, disposed);
    }
}
