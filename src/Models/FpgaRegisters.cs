namespace DmdControlSystem.Models
{
    /// <summary>Register address map for FpgaConfig.v (Rev 5.0)</summary>
    public static class FpgaRegisters
    {
        // ---------- GROUP A: Global Control & Status (Read) ----------
        public const byte VER_HIGH               = 0x00; // [R] HDL version High byte
        public const byte VER_LOW                = 0x01; // [R] HDL version Low byte
        public const byte BPG_EN                 = 0x02; // [R/W] Global state (1=ON, 0=OFF)
        public const byte INIT_DONE              = 0x03; // [R] System initialization complete (1=Ready)
        public const byte IRQ                    = 0x04; // [R] Aggregated error interrupt
        public const byte HSSI_RESET             = 0x05; // [R/W] Manual HSSI link reset
        /// <summary>
        /// Reads 1 only when both BPG_EN and INIT_DONE are set, so writing BPG_EN alone does not
        /// start output before initialization completes.
        /// </summary>
        public const byte RUNNING                = 0x06; // [R] BPG master enable (BPG_EN && INIT_DONE)
        public const byte HSS_RUNNING            = 0x07; // [R] HSS continuous run mode status
        public const byte RXLPMEN                = 0x08; // [R/W] Aurora RX low power mode enable
        public const byte AURORA_UP_LANE0        = 0x09; // [R] Aurora Lane 0 link UP status
        public const byte AURORA_UP_LANE1        = 0x0A; // [R] Aurora Lane 1 link UP status
        public const byte AURORA_UP_LANE2        = 0x0B; // [R] Aurora Lane 2 link UP status
        public const byte AURORA_UP_LANE3        = 0x0C; // [R] Aurora Lane 3 link UP status
        /// <summary>
        /// These error registers clear when read, so each read consumes the flag; polling them from
        /// more than one place loses errors.
        /// </summary>
        public const byte AURORA_HARD_ERR0       = 0x0D; // [R] Lane 0 hard error (Clear on Read)
        public const byte AURORA_HARD_ERR1       = 0x0E; // [R] Lane 1 hard error (Clear on Read)
        public const byte AURORA_HARD_ERR2       = 0x0F; // [R] Lane 2 hard error (Clear on Read)
        /// <summary>
        /// Lane 3 hard error sits at 0xF0, outside the 0x0D..0x0F run, beside the soft error
        /// registers.
        /// </summary>
        public const byte AURORA_HARD_ERR3       = 0xF0; // [R] Lane 3 hard error (Clear on Read)

        // ---------- GROUP B: DDR & Pre-Buffer Monitoring (Read) ----------
        public const byte DDR_WR_PTR_L           = 0x10; // [R] DDR Write pointer Low byte
        /// <summary>
        /// Wide values are split into low and high bytes at consecutive addresses; combine as (H
        /// &lt;&lt; 8) | L.
        /// </summary>
        public const byte DDR_WR_PTR_H           = 0x11; // [R] DDR Write pointer High byte
        public const byte DDR_FREE_L             = 0x12; // [R] DDR Free space Low byte
        public const byte DDR_FREE_H             = 0x13; // [R] DDR Free space High byte
        public const byte DDR_RD_PTR_L           = 0x14; // [R] DDR Read pointer Low byte
        public const byte DDR_RD_PTR_H           = 0x15; // [R] DDR Read pointer High byte
        public const byte DDR_STATUS             = 0x16; // [R] DDR status bitmask
        public const byte FRAME_COUNT_L          = 0x17; // [R] Frame sequence pulse count Low byte
        /// <summary>
        /// The scale is inverted: higher readings mean colder. Per the given points, 0xBF to 0xFF
        /// spans 0C to -40C and 0x00 is 87C.
        /// </summary>
        public const byte TEMP_ADC               = 0x18; // [R] XADC Temperature 8-bit value (0xFF = -40C, 0xBF = 0C, 0x00 = 87C)

        // ---------- GROUP C: Mode Control (Write, Hardware Trigger) ----------
        public const byte CMD_DYNAMIC            = 0x30; // [W] Dynamic display command (bit [0])
        public const byte CMD_STATIC             = 0x31; // [W] Static display command (bit [0])
        public const byte CMD_ABORT              = 0x32; // [W] Immediate display stop (bit [0])
        public const byte CMD_RESET              = 0x33; // [W] Image buffer memory clear (bit [0])
        public const byte CMD_STOP               = 0x34; // [W] DMD relaxation sequence command (bit [0])
        public const byte CMD_FLOAT              = 0x35; // [W] System cooling minimum power mode command (bit [0])

        // ---------- GROUP D: Pulse & Geometry Control (Read/Write) ----------
        public const byte PULSE_SEL              = 0x40; // [R/W] 0=External Pulse, 1=Internal Pulse
        public const byte DMD_START_ROW          = 0x41; // [R/W] Vertical start row address
        /// <summary>
        /// Stores a code rather than the row count itself: 1 selects 1024 rows, 2 selects 2048.
        /// </summary>
        public const byte DMD_ROW_COUNT          = 0x42; // [R/W] Vertical row count (1=1024, 2=2048)
        /// <summary>
        /// A pulse count of 0 means run without limit, not zero pulses.
        /// </summary>
        public const byte PULSE_CNT_L            = 0x43; // [R/W] Number of pulses Low byte (0=Infinite)
        public const byte PULSE_CNT_H            = 0x44; // [R/W] Number of pulses High byte
        /// <summary>
        /// Frequency is given in 10 kHz steps.
        /// </summary>
        public const byte PULSE_FREQ_L           = 0x45; // [R/W] Internal pulse frequency Low byte (10kHz box steps)
        public const byte PULSE_FREQ_H           = 0x46; // [R/W] Internal pulse frequency High byte

        // ---------- GROUP E: Additional Diagnostics & Legacy ----------
        public const byte AURORA_SOFT_ERR0       = 0xF1; // [R] Lane 0 soft error code (Clear on Read)
        public const byte AURORA_SOFT_ERR1       = 0xF2; // [R] Lane 1 soft error code (Clear on Read)
        public const byte AURORA_SOFT_ERR2       = 0xF3; // [R] Lane 2 soft error code (Clear on Read)
        public const byte AURORA_SOFT_ERR3       = 0xF4; // [R] Lane 3 soft error code (Clear on Read)
        /// <summary>
        /// Values match the BlkldType enum.
        /// </summary>
        public const byte BLKLD_TYPE             = 0xF5; // [R/W] DMD Blanking load state (0=None, 1=Blk Clear, 2=Blk Set)
    }

    /// <summary>
    /// Values match the PULSE_SEL register encoding.
    /// </summary>
    public enum PulseSource
    {
        External = 0,
        Internal = 1
    }

    public enum BlkldType
    {
        None = 0,
        Clear = 1,
        Set = 2
    }
}
