/*
 * Checks the Coroutine scheduler: an IEnumerator yielded by a routine runs to its end before that
 * routine resumes, and a routine stopped at once frees another that polls its done flag. Each test
 * calls Coroutine.Clear first, then drives the loop by calling DoLoop by hand.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

public class CoroutineTests
{
	static IEnumerator Steps(List<string> log, string name, int n)
	{
		for (int i = 0; i < n; i++)
		{
			log.Add(name + i);
			yield return null;
		}
	}

	static IEnumerator Parent(List<string> log)
	{
		log.Add("before");
		yield return Steps(log, "child", 2);
		log.Add("after");
	}

	[Fact]
	public void YieldedEnumeratorRunsAsChildBeforeParentResumes()
	{
		Coroutine.Clear();
		var log = new List<string>();
		var c = Coroutine.Start(Parent(log));
		// Ten loops at most, so a routine that never finishes fails the assert instead of hanging
		// the test.
		for (int i = 0; i < 10 && !c.done; i++)
			Coroutine.DoLoop();
		Assert.True(c.done);
		Assert.Equal(new[] { "before", "child0", "child1", "after" }, log);
	}

	static IEnumerator WaitFor(Coroutine other)
	{
		while (!other.done)
			yield return null;
	}

	[Fact]
	public void StoppingARoutineAtOnceReleasesWhatWaitsOnIt()
	{
		Coroutine.Clear();
		var stopped = Coroutine.Start(Steps(new List<string>(), "s", 100));
		var waiting = Coroutine.Start(WaitFor(stopped));
		Coroutine.DoLoop();
		Coroutine.Stop(stopped, true);
		for (int i = 0; i < 3; i++)
			Coroutine.DoLoop();
		Assert.True(waiting.done);
	}
}
