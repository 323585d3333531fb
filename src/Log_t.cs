/*
 * Holds one event-log record (Log) and one monitoring record (LogMon), each with an identifier, a
 * raw UInt32 timestamp, an event byte and a 64-bit key; LogMon also carries an object address. The
 * DisplayName attributes set column captions when the properties are bound for display, and Clone
 * gives a member-wise copy in a new instance.
 */
using System;

namespace zConfig
{
    public class Log : ICloneable
    {
        /// <summary>
        /// A plain field rather than a property, so property-based data binding does not show it as
        /// a column; Clone still copies it.
        /// </summary>
        public ulong key;
        [System.ComponentModel.DisplayName("ID")]
        public UInt32 id { get; set; }
        [System.ComponentModel.DisplayName("Дата/Время")]
        public UInt32 timestamp { get; set; }
        [System.ComponentModel.DisplayName("Событие")]
        public byte notes { get; set; }//Флаги события 

        public Log() {
            id = 1;
            timestamp = 1539819727;
            notes = 2;
            key = 0;
        }
        public Log(byte[] DataIn) {
        }
        public object Clone() {
            return new Log {
                id = this.id,
                notes = this.notes,
                timestamp = this.timestamp,
                key = this.key
            };
        }
    }
    public class LogMon : ICloneable
    {
        public ulong key;
        [System.ComponentModel.DisplayName("ID")]
        public UInt32 id { get; set; }
        [System.ComponentModel.DisplayName("Дата/Время")]
        public UInt32 timestamp { get; set; }
        [System.ComponentModel.DisplayName("Объект")]
        public byte adr { get; set; }
        [System.ComponentModel.DisplayName("Событие")]
        public byte notes { get; set; }
        public LogMon() {
            id = 1;
            timestamp = 1539819727;
            notes = 2;
            key = 0;
        }
        public object Clone() {
            return new LogMon {
                id = this.id,
                notes = this.notes,
                adr = this.adr,
                timestamp = this.timestamp,
                key = this.key
            };
        }

    }
}
