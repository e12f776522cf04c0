namespace Assets
{
    public static class GameState
    {
        //ゲームの状態を表す
        //0:ゲームスタートした直後、 1:ボールを投げる前、
        //2:ボールを投げて、処理中、 3:ゲーム終了
        public static int State;
    }
}
