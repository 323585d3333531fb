namespace zConfig
{
    /// <summary>
    /// Состояния приёма кадра WAKE.
    /// </summary>
    enum ReceiveState
    {
        WAIT_FEND,
        WAIT_ADDR,
        WAIT_CMD,
        WAIT_NBT,
        WAIT_DATA
    }

    /// <summary>
    /// Команды контроллера, которые код передаёт по имени; остальные коды он шлёт числами.
    /// </summary>
    enum Command : byte
    {
        CMD_RD_STATUS = 4,
        CMD_RESET = 5,
        CMD_GET_RESET_ANSWER = 8,
        CMD_UPDATE = 9,
        CMD_SET_ADR = 11,
        CMD_GET_CNT_KEYS = 12,
        CMD_GET_NEXT_KEY = 13,
        CMD_SET_WR_KEY = 14,
        CMD_SAVE_KEYS = 16,
        CMD_PROG_FLASH = 22
    }
}
