using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds in code the scene that BallScript's fields point at, and stands in for physics: once the
/// ball is thrown it lands, rolls forward along +z and knocks down the stacks in its lane.
/// </summary>
public class Scene
{
    /// <summary>
    /// Distance the ball rolls each step.
    /// </summary>
    const float RollStep = 0.5f;
    public readonly BallScript Ball = new BallScript();
    public readonly GameObject Plane;

    public Scene()
    {
        GameObject.ClearScene();
        Input.heldKeys.Clear();
        Ball.tf_camera = new GameObject("Main Camera").transform;
        Ball.tf_camera.position = new Vector3(0, 3, -12);
        Ball.CapsuleBall = new Rigidbody { position = new Vector3(0, 1, -5) };
        Ball.TextBottom = new Text();
        Ball.TextMiddle = new Text();
        Ball.SoundCollision = new AudioSource();
        Plane = new GameObject("Plane") { tag = "EnemyPlane" };
        Plane.transform.position = new Vector3(0, 0, 10);
        Plane.transform.localScale = new Vector3(2, 1, 2);
        Ball.obj_2_G_B = Prefab("obj_2_G_B", 2);
        Ball.obj_2_B_B = Prefab("obj_2_B_B", 2);
        Ball.obj_2_R_B = Prefab("obj_2_R_B", 2);
        Ball.obj_3_B_B_B = Prefab("obj_3_B_B_B", 3);
        Ball.obj_4_B_B_B_B = Prefab("obj_4_B_B_B_B", 4);
    }

    static GameObject Prefab(string name, int blocks)
    {
        var stack = new GameObject(name);
        for (var i = 0; i < blocks; i++)
        {
            var block = new GameObject("Block" + (i + 1)).transform;
            block.SetParent(stack.transform);
            block.localPosition = new Vector3(0, 0.5f + i, 0);
        }
        return stack;
    }

    /// <summary>
    /// One frame of one fixed step: physics moves the thrown ball, then BallScript's FixedUpdate runs
    /// with the given keys held.
    /// </summary>
    public void Step(params KeyCode[] keys)
    {
        if (Assets.GameState.State == 2)
        {
            Roll();
        }
        Input.heldKeys.Clear();
        Input.heldKeys.UnionWith(keys);
        Ball.SendMessage("FixedUpdate");
        GameObject.EndFrame();
    }

    void Roll()
    {
        var body = Ball.CapsuleBall;
        var p = body.position;
        if (p.z > Plane.transform.position.z + Plane.transform.localScale.z * 5)
        {
            return;
        }
        // The throw's downward push brings the ball onto the plane.
        if (body.velocity.y < 0)
        {
            body.velocity = new Vector3(body.velocity.x, 0, body.velocity.z);
            p.y = 0.5f;
            Ball.SendMessage("OnCollisionEnter", new Collision(Plane));
        }
        p.z += RollStep;
        body.position = p;
        foreach (var stack in GameObject.FindGameObjectsWithTag("Enemy"))
        {
            var s = stack.transform;
            var standing = s.GetChild(1).position.y > 0.5f;
            if (standing && Math.Abs(s.position.x - p.x) <= 1 && s.position.z <= p.z)
            {
                for (var i = 0; i < s.childCount; i++)
                {
                    var block = s.GetChild(i);
                    block.position = new Vector3(block.position.x, 0.5f, block.position.z);
                }
                Ball.SendMessage("OnCollisionEnter", new Collision(stack));
            }
        }
    }
}
