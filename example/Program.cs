// Plays the engine player's part: builds the scene, calls Start, then runs a fixed step every 20 ms
// with the keys pressed since the last one held, and prints what changes.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

var scene = new Scene();
var game = scene.Ball;
var running = true;
// The loop runs until Application.Quit raises quitting; the tests show Q calling it while aiming
// and after a round.
Application.quitting += () => running = false;
game.SendMessage("Start");

// These hold the last printed values, and each one is printed again only when a step leaves it
// different.
string bottom = null, middle = null;
Vector3 ball = default, camera = default;
var plays = 0;
while (running)
{
    var keys = new List<KeyCode>();
    // Every key pressed since the previous step is read; unmapped keys are dropped, and Step
    // collapses repeats into a set.
    while (Console.KeyAvailable)
    {
        KeyCode? key = Console.ReadKey(true).Key switch
        {
            ConsoleKey.LeftArrow => KeyCode.LeftArrow,
            ConsoleKey.RightArrow => KeyCode.RightArrow,
            ConsoleKey.UpArrow => KeyCode.UpArrow,
            ConsoleKey.DownArrow => KeyCode.DownArrow,
            ConsoleKey.Spacebar => KeyCode.Space,
            ConsoleKey.Q => KeyCode.Q,
            _ => null
        };
        if (key != null)
        {
            keys.Add(key.Value);
        }
    }
    // Step also ends the frame, so objects the game destroyed are gone before the checks below.
    scene.Step(keys.ToArray());

    if (game.TextBottom.text != bottom)
    {
        Console.WriteLine(bottom = game.TextBottom.text);
    }
    if (game.TextMiddle.text != middle)
    {
        Console.WriteLine(middle = game.TextMiddle.text);
    }
    if (!game.CapsuleBall.position.Equals(ball) || !game.tf_camera.position.Equals(camera))
    {
        ball = game.CapsuleBall.position;
        camera = game.tf_camera.position;
        Console.WriteLine($"ball {Show(ball)}  camera {Show(camera)}");
    }
    // Several plays within one step print a single line.
    if (game.SoundCollision.timesPlayed != plays)
    {
        plays = game.SoundCollision.timesPlayed;
        Console.WriteLine("(collision sound)");
    }
    Thread.Sleep(20);
}

static string Show(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";
