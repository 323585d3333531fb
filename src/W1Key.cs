using System;
using System.Collections.Generic;

namespace zConfig
{
    /// <summary>
    /// Ключ 1-Wire из списка ключей контроллера.
    /// </summary>
    public class W1Key : ICloneable
    {
        [System.ComponentModel.DisplayName("Ключ")]
        public UInt64 id { get; set; }
        [System.ComponentModel.DisplayName("Владелец")]
        public string name { get; set; }
        [System.ComponentModel.DisplayName("Блокирован")]
        public bool blk { get; set; }

        public W1Key() {
        }
        /// <summary>
        /// Запись ключа из контроллера: 8 байт, значащие 7 младших; байт 7 = 0xFF - ключ блокирован.
        /// </summary>
        public W1Key(byte[] data) {
            id = BitConverter.ToUInt64(data, 0) & 0x00FFFFFFFFFFFFFF;
            blk = data[7] == 0xFF;
            name = "";
        }
        /// <summary>
        /// Индекс ключа с тем же id в списке, или -1.
        /// </summary>
        public int SearshKey(List<W1Key> keys) {
            return keys.FindIndex(k => k.id == id);
        }
        public object Clone() {
            return new W1Key {
                id = this.id,
                name = this.name,
                blk = this.blk
            };
        }
    }
}
