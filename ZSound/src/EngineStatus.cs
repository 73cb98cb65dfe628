/*
 * The engine's live meters as EngineLink.ReadStatus reads them. Fresh is false when the engine has
 * not published lately, which means it is not running.
 */
namespace ZSound
{
    internal class EngineStatus
    {
        public float InDb, OutDb, Speech, LevelDb, TameDb, LimitDb;
        public int Rate, Channels;
        public bool Active, Fresh;
    }
}
