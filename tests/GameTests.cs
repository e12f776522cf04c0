/*
 * Drives BallScript through the example's Scene under xUnit, stepping it by hand with chosen keys
 * and checking GameState, the stacks, texts, ball and camera positions and the sound count.
 * NewRound calls Start then one step, Throw waits and steps with Space, and PlayToEnd steps every
 * 20 ms until state 3. Timing rests on real sleeps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assets;
using UnityEngine;
using Xunit;

/// <summary>
/// Runs BallScript in the scene that the example builds. GameState and the scene are static, so the
/// tests share one class and run one at a time, each on a new scene.
/// </summary>
public class GameTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a scene whose constructor has
    /// cleared the shared object list and held keys.
    /// </summary>
    readonly Scene scene = new Scene();

    BallScript Game => scene.Ball;

    /// <summary>
    /// Only active objects tagged Enemy are found, and Destroy removes objects only when a step
    /// ends the frame.
    /// </summary>
    static GameObject[] Stacks => GameObject.FindGameObjectsWithTag("Enemy");

    void NewRound()
    {
        Game.SendMessage("Start");
        scene.Step();
    }

    void Throw()
    {
        // Space does nothing early in a round, so waiting 500 ms first makes this step throw.
        Thread.Sleep(500);
        scene.Step(KeyCode.Space);
    }

    void PlayToEnd()
    {
        // The ten-second cap turns a round that never ends into a failed assertion instead of a
        // hang.
        var end = DateTime.Now.AddSeconds(10);
        while (GameState.State != 3 && DateTime.Now < end)
        {
            Thread.Sleep(20);
            scene.Step();
        }
        Assert.Equal(3, GameState.State);
    }

    void AssertStacksOnDistinctCellsInsideTheMargin()
    {
        var plane = scene.Plane.transform;
        // Half the plane's width less one: scale 2 gives 2 * 5 - 1 = 9.
        var inner = plane.localScale.x * 5 - 1;
        foreach (var p in Stacks.Select(s => s.transform.position))
        {
            Assert.True(Math.Abs(p.x - plane.position.x) < inner && Math.Abs(p.z - plane.position.z) < inner);
        }
        Assert.Equal(Stacks.Length, Stacks.Select(s => (s.transform.position.x, s.transform.position.z)).Distinct().Count());
    }

    [Fact]
    public void NewRoundSpawnsStacksAndPromptsToThrow()
    {
        NewRound();

        Assert.Equal(1, GameState.State);
        Assert.InRange(Stacks.Length, 10, 29);
        AssertStacksOnDistinctCellsInsideTheMargin();
        Assert.Equal(Stacks.Length, Stacks.Select(s => s.name).Distinct().Count());
        Assert.StartsWith("Press Space to throw the ball.", Game.TextBottom.text);
    }

    [Fact]
    public void ArrowsMoveTheBallAndTheCameraKeepsItsOffset()
    {
        NewRound();
        var start = Game.CapsuleBall.position;
        var offset = Game.tf_camera.position.y - start.y;

        // The net moves are one right and one up of 0.1 each, so x and y rise by 0.1 and z stays.
        scene.Step(KeyCode.LeftArrow);
        scene.Step(KeyCode.UpArrow);
        scene.Step(KeyCode.UpArrow);
        scene.Step(KeyCode.RightArrow);
        scene.Step(KeyCode.RightArrow);
        scene.Step(KeyCode.DownArrow);
        scene.Step();

        var ball = Game.CapsuleBall.position;
        Assert.Equal(start.x + 0.1f, ball.x, 4);
        Assert.Equal(start.y + 0.1f, ball.y, 4);
        Assert.Equal(start.z, ball.z);
        Assert.Equal(ball.x, Game.tf_camera.position.x, 4);
        Assert.Equal(ball.y + offset, Game.tf_camera.position.y, 4);
    }

    [Fact]
    public void SpaceThrowsOnlyHalfASecondAfterTheRoundStarts()
    {
        NewRound();
        scene.Step(KeyCode.Space);
        Assert.Equal(1, GameState.State);

        Throw();

        Assert.Equal(2, GameState.State);
        Assert.True(Game.CapsuleBall.useGravity);
        // Roll ran before FixedUpdate while the state was still 1, so velocity still holds the
        // throw's forces.
        Assert.Equal(new Vector3(0, 30_000_000 / 5.7f * -1, 30_000_000), Game.CapsuleBall.velocity);
        Assert.Equal(new Vector3(30_000_000, 0, 0), Game.CapsuleBall.angularVelocity);
        Assert.Equal("Score = 0", Game.TextBottom.text);
    }

    [Fact]
    public void ScoreIsTenTimesTheDropAndTheRoundEndsOnceItHoldsForTwoSeconds()
    {
        NewRound();
        Throw();
        // The test moves the blocks, so FixedUpdate runs without the rolling ball.
        Stacks[0].transform.GetChild(1).localPosition = new Vector3(0, 0.5f, 0);

        Thread.Sleep(1000);
        Game.SendMessage("FixedUpdate");
        // Block two's local y went from 1.5 to 0.5, and a drop of 1 times ten gives 10.
        Assert.Equal("Score = 10", Game.TextBottom.text);
        Assert.Equal(2, GameState.State);

        // The unchanged score has now held for two seconds.
        Thread.Sleep(2000);
        Game.SendMessage("FixedUpdate");
        Assert.Equal(3, GameState.State);
        Assert.Equal("Score\n10", Game.TextMiddle.text);
    }

    [Fact]
    public void SpaceAfterTheRoundStartsANewOne()
    {
        NewRound();
        var before = Stacks;
        Throw();
        PlayToEnd();

        // The engine may run the next fixed step in the same frame, before Destroy takes effect.
        Input.heldKeys.Add(KeyCode.Space);
        Game.SendMessage("FixedUpdate");
        // The stacks must already be out of the tag search here, before any EndFrame.
        Assert.Empty(Stacks);
        Assert.Equal(new Vector3(0, 1, -5), Game.CapsuleBall.position);
        Assert.Equal(Vector3.zero, Game.CapsuleBall.velocity);
        Assert.False(Game.CapsuleBall.useGravity);
        Assert.Equal(new Vector3(0, 3, -12), Game.tf_camera.position);
        Assert.Equal("", Game.TextMiddle.text);
        Assert.StartsWith("Press Space to throw the ball.", Game.TextBottom.text);

        scene.Step();
        Assert.Equal(1, GameState.State);
        Assert.InRange(Stacks.Length, 10, 29);
        Assert.Empty(Stacks.Intersect(before));
    }

    [Fact]
    public void QQuitsWhileAimingAndAfterTheRound()
    {
        var quits = 0;
        Action quit = () => quits++;
        // quitting is static, so the handler is removed in finally to keep it from counting in
        // later tests.
        Application.quitting += quit;
        try
        {
            NewRound();
            scene.Step(KeyCode.Q);
            Assert.Equal(1, quits);

            Throw();
            PlayToEnd();
            scene.Step(KeyCode.Q);
            Assert.Equal(2, quits);
        }
        finally
        {
            Application.quitting -= quit;
        }
    }

    [Fact]
    public void CollisionSoundPlaysOncePerRoundButNotForThePlane()
    {
        NewRound();
        // Two stacks in the ball's lane.
        Stacks[0].transform.position = new Vector3(0, 0, 4);
        Stacks[1].transform.position = new Vector3(0, 0, 8);
        Throw();

        // This step lands the ball and sends a collision with the plane, which must not play the
        // sound.
        scene.Step();
        Assert.Equal(0.5f, Game.CapsuleBall.position.y);
        Assert.Equal(0, Game.SoundCollision.timesPlayed);

        PlayToEnd();
        Assert.Equal(0.5f, Stacks[1].transform.GetChild(1).position.y);
        Assert.Equal(1, Game.SoundCollision.timesPlayed);

        scene.Step(KeyCode.Space);
        scene.Step();
        // A collision in the new round plays again, so the limit resets each round.
        Game.SendMessage("OnCollisionEnter", new Collision(Stacks[0]));
        Assert.Equal(2, Game.SoundCollision.timesPlayed);
    }

    [Fact]
    public void ScoreCountsAHeightBelowZeroAsZeroAndARiseAsNothing()
    {
        NewRound();
        Throw();
        var blocks = Stacks[0].transform;
        blocks.GetChild(0).localPosition = new Vector3(0, -3, 0);
        blocks.GetChild(1).localPosition = new Vector3(0, 4, 0);

        Thread.Sleep(1000);
        Game.SendMessage("FixedUpdate");
        // Block one fell from 0.5 to -3 but counts as 0, a drop of 0.5; block two rose and counts
        // nothing; 0.5 times ten gives 5.
        Assert.Equal("Score = 5", Game.TextBottom.text);
    }

    [Fact(Timeout = 5000)]
    public async Task SpawningOnASmallPlaneStopsEarlyWithoutSharingACell()
    {
        // At scale 0.5 the margin is 0.5 * 5 - 1 = 1.5; the timeout and Task.Run make a spawn that
        // never stops fail instead of hanging.
        scene.Plane.transform.localScale = new Vector3(0.5f, 1, 0.5f);

        await Task.Run(NewRound);
        Assert.Equal(1, GameState.State);
        Assert.InRange(Stacks.Length, 1, 9);
        AssertStacksOnDistinctCellsInsideTheMargin();
    }
}
