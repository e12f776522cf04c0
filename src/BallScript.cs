/*
 * Runs one throw-the-ball round as a state machine in FixedUpdate, keyed on the shared
 * GameState.State value. Init resets the ball, camera, texts and blocks and sets state 0. In state
 * 0 the code spawns blocks at random free grid cells and records each child's starting height. In
 * state 1 the arrow keys nudge the ball and Space throws it. In state 2 it scores the height each
 * child has lost and ends once the score has held for two seconds. In state 3 it waits for Space,
 * which calls Init again, or for Q, which quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BallScript : MonoBehaviour
{
    public Transform tf_camera;
    /// <summary>
    /// Camera position at Start; its difference from init_ball_position is the fixed offset the
    /// camera keeps while it follows the ball.
    /// </summary>
    Vector3 init_camera_position;
    public Text TextBottom;
    public Text TextMiddle;
    public Rigidbody CapsuleBall;
    public GameObject obj_2_G_B;
    public GameObject obj_2_B_B;
    public GameObject obj_2_R_B;
    public GameObject obj_3_B_B_B;
    public GameObject obj_4_B_B_B_B;
    Vector3 init_ball_position;
    /// <summary>
    /// Shared by every instance and seeded from the current clock ticks, truncated to int.
    /// </summary>
    private static System.Random rand = new System.Random((int)DateTime.Now.Ticks);
    public AudioSource SoundCollision;
    /// <summary>
    /// Lets the collision sound start at most once per round; only Init clears it.
    /// </summary>
    bool IsPlayingSoundCollision;
    DateTime throwDateTime;
    /// <summary>
    /// Used both as the throw torque about x and as the forward z force; the downward y force is
    /// this divided by 5.7, about 5,263,158.
    /// </summary>
    const int ThrowForce = 30 * 1000 * 1000;
    /// <summary>
    /// The key is "&lt;block name&gt; &lt;child name&gt;" and the value is that child's height when
    /// the blocks were spawned; CalScore reads it back with the same key.
    /// </summary>
    Dictionary<string, float> key_2_y_dic = new Dictionary<string, float>();
    /// <summary>
    /// The last distinct score and the time it was first seen; it is null until the first scoring
    /// step after a throw.
    /// </summary>
    Tuple<double, DateTime> prev_score_dt;
    /// <summary>
    /// Only Init sets this, so a throw needs Space to be held at least half a second after the last
    /// reset.
    /// </summary>
    DateTime prevSpacePressTime;

    //========================================================
    void Start()
    {
        // Read once here: Init returns the ball to this position and recomputes the camera from
        // both values, so they must be set before Init runs.
        init_ball_position = Assets.Common.CloneVector3(CapsuleBall.position);
        init_camera_position = Assets.Common.CloneVector3(tf_camera.position);

        Init();
    }

    void OnCollisionEnter(Collision collision)
    {
        if (!collision.gameObject.name.Contains("Plane")) //平面にあたった音は鳴らさない
        {
            if (!IsPlayingSoundCollision)
            {
                SoundCollision.Play();
                IsPlayingSoundCollision = true;
            }
        }
    }

    void QuitGame()
    {
        if (Input.GetKey(KeyCode.Q))
        {
            Application.Quit();
        }
    }

    void FixedUpdate()
    {
        // The camera moves only while the ball's z is negative; once z reaches 0 it stays where it
        // last was. Position is the ball minus the start offset, e.g. a ball start of (0,1,-10)
        // and a camera start of (0,3,-15) give camera = ball + (0,2,-5).
        if (CapsuleBall.position.z < 0)
        {
            tf_camera.position = new Vector3(
                 CapsuleBall.position.x - (init_ball_position.x - init_camera_position.x),
                CapsuleBall.position.y - (init_ball_position.y - init_camera_position.y),
                 CapsuleBall.position.z - (init_ball_position.z - init_camera_position.z)
                );
        }



        if (Assets.GameState.State == 0)
        {
            //敵をたくさんつくる
            GenerateEnemy();

            // Cleared so that only the blocks spawned this round are keyed. The heights are read
            // right after Instantiate, in the same step.
            key_2_y_dic.Clear();
            var sub_enemys = GameObject.FindGameObjectsWithTag("Enemy").ToList();
            foreach (var en in sub_enemys)
            {
                for (var i = 0; i < en.transform.childCount; i++)
                {
                    var sub = en.transform.GetChild(i);
                    var key = en.name + " " + sub.gameObject.name;
                    // A repeated key keeps the height of the last child read.
                    if (key_2_y_dic.ContainsKey(key))
                    {
                        Debug.Log("asdfsadfsdaf");
                    }
                    key_2_y_dic[key] = sub.position.y;
                }
            }

            Assets.GameState.State = 1;
            Assets.Common.log("GameState.State = 1");
        }
        else if (Assets.GameState.State == 1)
        {
            // Only one key acts per step, in this order, and each arrow moves the ball 0.1 units
            // per fixed step.
            if (Input.GetKey(KeyCode.Q))
            {
                QuitGame();
                return;
            }
            else if (Input.GetKey(KeyCode.LeftArrow))
            {
                var v = Assets.Common.CloneVector3(CapsuleBall.position);
                v.x -= 0.1f;
                CapsuleBall.position = v;
                return;
            }
            else if (Input.GetKey(KeyCode.RightArrow))
            {
                var v = Assets.Common.CloneVector3(CapsuleBall.position);
                v.x += 0.1f;
                CapsuleBall.position = v;
                return;
            }
            else if (Input.GetKey(KeyCode.UpArrow))
            {
                var v = Assets.Common.CloneVector3(CapsuleBall.position);
                v.y += 0.1f;
                CapsuleBall.position = v;
                return;
            }
            else if (Input.GetKey(KeyCode.DownArrow))
            {
                var v = Assets.Common.CloneVector3(CapsuleBall.position);
                v.y -= 0.1f;
                CapsuleBall.position = v;
                return;
            }
            else if (Input.GetKey(KeyCode.Space))
            {
                // Space is ignored within 0.5 s of Init, so the press that restarted from state 3
                // does not throw at once.
                if ((DateTime.Now - prevSpacePressTime).TotalSeconds >= 0.500)
                {
                    // Gravity is off while aiming, so the moved ball hangs in place; it is turned
                    // on only at the throw.
                    CapsuleBall.useGravity = true;
                    CapsuleBall.AddTorque(ThrowForce, 0, 0);
                    CapsuleBall.AddForce(0, ThrowForce / 5.7f * -1, ThrowForce);
                    Assets.GameState.State = 2;
                    Assets.Common.log("GameState.State = 2");
                    prev_score_dt = null;
                    throwDateTime = DateTime.Now;
                    TextBottom.text = "Score = 0";
                    return;
                }
            }
        }
        else if (Assets.GameState.State == 2)
        {
            // Scoring starts only one second after the throw.
            if ((DateTime.Now - throwDateTime).TotalSeconds >= 1)
            {
                var score = CalScore();
                TextBottom.text = string.Format("Score = {0}", (int)score);

                if (prev_score_dt == null)
                {
                    prev_score_dt = new Tuple<double, DateTime>(score, DateTime.Now);
                    return;
                }
                else
                {
                    // The comparison is exact, so any change restarts the two-second wait. E.g. if
                    // the score is 42 at t=3.0 s and stays 42, the round ends at the first step at
                    // or after t=5.0 s.
                    if (prev_score_dt.Item1 != score)
                    {
                        prev_score_dt = new Tuple<double, DateTime>(score, DateTime.Now);
                        return;
                    }
                    else
                    {
                        if ((DateTime.Now - prev_score_dt.Item2).TotalSeconds >= 2)
                        {
                            //終わり
                            Assets.GameState.State = 3;
                            Assets.Common.log("GameState.State = 3");
                            TextMiddle.text = string.Format("Score\n{0}", (int)score);
                            TextBottom.text = "Press Space to throw the ball. Press Q to quit.";
                            return;
                        }
                    }
                }
            }
        }
        else if (Assets.GameState.State == 3)
        {
            if (Input.GetKey(KeyCode.Q))
            {
                QuitGame();
            }
            else if (Input.GetKey(KeyCode.Space))
            {
                // Init sets state 0, so the next fixed step spawns a new layout.
                Init();
            }
            return;
        }
    }

    /// <summary>
    /// Sums, over every child of every Enemy-tagged block, ten times the height that child has lost
    /// since spawning. Each current height is clamped at 0 and each term at 0. So a child that
    /// started at 1.5 and is now at 0.2 adds 13, one that fell to -0.4 counts as 0 and adds 15, and
    /// one pushed upward adds 0. Every child needs a key from state 0, or the dictionary lookup
    /// throws.
    /// </summary>
    float CalScore()
    {
        List<double> scoreList = new List<double>();
        var sub_enemys = GameObject.FindGameObjectsWithTag("Enemy").ToList();
        foreach (var en in sub_enemys)
        {
            for (var i = 0; i < en.transform.childCount; i++)
            {
                var sub = en.transform.GetChild(i);
                var key = en.name + " " + sub.gameObject.name;
                var d_y = sub.position.y;
                if (d_y < 0)
                {
                    d_y = 0;
                }
                var score_v = (key_2_y_dic[key] - d_y) * 10;
                if (score_v < 0)
                {
                    score_v = 0;
                }
                scoreList.Add(score_v);
            }
        }
        return (float)scoreList.Sum();
    }

    /// <summary>
    /// Returns a random free cell of a one-unit grid over the EnemyPlane, at y = 0, or null when no
    /// cell is free. The plane's extent is its x and z scale times 10, the size of Unity's built-in
    /// plane mesh. Each existing block is treated as a 1×1 footprint around its position.
    /// </summary>
    Vector3? FindPos(GameObject newEnemy)
    {
        var TFPlane = GameObject.FindGameObjectWithTag("EnemyPlane").transform;
        var size = new Vector3(TFPlane.localScale.x * 10, TFPlane.localScale.y, TFPlane.localScale.z * 10);

        var enemies = GameObject.FindGameObjectsWithTag("Enemy");
        List<Vector3> positionList = new List<Vector3>();
        // The grid starts at the plane's minimum corner, and cells within one unit of any edge are
        // skipped. E.g. a plane at x = 0 with scale 1 spans -5 to 5, so x runs from -5 to 4 and
        // only x = -3..3 pass both x tests.
        for (var x = TFPlane.position.x - size.x / 2; x < TFPlane.position.x + size.x / 2; x++)
        {
            for (var z = TFPlane.position.z - size.z / 2; z < TFPlane.position.z + size.z / 2; z++)
            {
                var left = x - 0.5f;
                var right = x + 0.5f;
                var front = z - 0.5f;
                var back = z + 0.5f;

                if (left <= TFPlane.position.x - size.x / 2 + 0.5f)
                {
                    continue;
                }
                if (right >= TFPlane.position.x + size.x / 2 - 0.5f)
                {
                    continue;
                }
                if (front <= TFPlane.position.z - size.z / 2 + 0.5f)
                {
                    continue;
                }
                if (back >= TFPlane.position.z + size.z / 2 - 0.5f)
                {
                    continue;
                }

                // True while the cell is free: it is cleared when the 1×1 footprint meets an
                // existing block.
                bool is_free = true;
                foreach (var e in enemies)
                {
                    var e_left = e.transform.position.x - 0.5f;
                    var e_right = e.transform.position.x + 0.5f;
                    var e_front = e.transform.position.z - 0.5f;
                    var e_back = e.transform.position.z + 0.5f;

                    // The intervals are half-open: a candidate on the same cell overlaps, but one
                    // a whole unit away only touches the other's edge and stays free.
                    if ((e_left <= left && left < e_right) || (e_left <= right && right < e_right))
                    {
                        if ((e_front <= front && front < e_back) || (e_front <= back && back < e_back))
                        {
                            is_free = false;
                            break;
                        }
                    }
                }

                if (is_free)
                {
                    positionList.Add(new Vector3(x, 0, z));
                }
            }
        }
        if (positionList.Count == 0)
        {
            return null;
        }
        // Picks uniformly among all free cells with the shared generator.
        var idx = rand.Next(0, positionList.Count);
        return positionList[idx];

    }

    /// <summary>
    /// Spawns 10 to 29 random blocks at free cells. Because each two-block prefab is listed three
    /// times, the draw is weighted: each two-block kind has 3 chances in 12, the three-block one 2
    /// in 12 and the four-block one 1 in 12.
    /// </summary>
    void GenerateEnemy()
    {
        var TFPlane = GameObject.FindGameObjectWithTag("EnemyPlane").transform;
        var ps = new GameObject[]
            {
                obj_2_G_B,
                obj_2_B_B,
                obj_2_R_B,
                obj_2_G_B,
                obj_2_B_B,
                obj_2_R_B,
                obj_2_G_B,
                obj_2_B_B,
                obj_2_R_B,
                obj_3_B_B_B,
                obj_3_B_B_B,
                obj_4_B_B_B_B
            };
        int cnt = rand.Next(10, 30);
        int idx = 0;
        int tryCnt = 0;
        while (idx < cnt)
        {
            var ee = rand.Next(0, ps.Length);
            var newEnemy = ps[ee];

            var pr = FindPos(newEnemy);
            if (pr == null)
            {
                // tryCnt is never reset, so after the eleventh failed placement overall the round
                // keeps however many blocks were already spawned.
                tryCnt++;
                if (tryCnt > 10)
                {
                    return;
                }
                continue;
            }

            var p = pr.Value;

            var e = UnityEngine.Object.Instantiate(newEnemy);
            // Tagged at once so the next FindPos sees this cell as taken, and so state 0 and
            // CalScore find the block.
            e.tag = "Enemy";
            e.transform.position = p;
            // Appending the loop index makes each block's name, and so each height key, unique
            // within the round.
            e.name = e.name + " " + idx;

            for (var i = 0; i < e.transform.childCount; i++)
            {
                // The children get a different tag, so searches for the Enemy tag return only the
                // parent blocks.
                e.transform.GetChild(i).tag = "SubEnemy";
            }
            idx++;
        }
    }

    /// <summary>
    /// Resets a round: the ball goes back to its start, still and without gravity, the camera takes
    /// its start offset, the texts show the instructions, the state becomes 0 and every current
    /// block is removed. The next FixedUpdate then spawns new blocks.
    /// </summary>
    void Init()
    {
        IsPlayingSoundCollision = false;
        TextBottom.text = "Press Space to throw the ball. Press Q to quit. \nPress arrow key to move the ball.";
        TextMiddle.text = "";
        Assets.GameState.State = 0;
        CapsuleBall.useGravity = false; //重力を使用しない
        CapsuleBall.position = Assets.Common.CloneVector3(init_ball_position);
        CapsuleBall.velocity = Vector3.zero; //速度と角速度をゼロにする
        CapsuleBall.angularVelocity = Vector3.zero;
        tf_camera.position = new Vector3(
            CapsuleBall.position.x - (init_ball_position.x - init_camera_position.x),
                CapsuleBall.position.y - (init_ball_position.y - init_camera_position.y),
                 CapsuleBall.position.z - (init_ball_position.z - init_camera_position.z)
            );
        //タグからオブジェクト一覧を取得し全削除
        var objects = GameObject.FindGameObjectsWithTag("Enemy").ToList();
        foreach (var obj in objects)
        {
            // Destroy waits for the frame's end; inactive at once, the old blocks are not found by
            // a fixed step that runs before it.
            obj.SetActive(false);
            Destroy(obj);
        }
        prevSpacePressTime = DateTime.Now;
    }
}
