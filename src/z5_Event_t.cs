/*
 * Maps a device event code byte to a description and a display color from three lookup tables;
 * getEvnt picks the table by the code's range and builds a new z5eventTab on each call.
 */
using System.Collections.Generic;
using System.Drawing;

namespace zConfig
{
    public class evnt_t {
        /// <summary>
        /// Keyed by the low four bits of a loop event, keys 0 to 15, so every nibble has an entry.
        /// </summary>
        public Dictionary<byte, z5eventTab> z5eventSHLF = new Dictionary<byte, z5eventTab>(){
         { 0,new z5eventTab { str = "Обрыв", col=Color.GhostWhite} },{ 1 ,new z5eventTab { str = "Короткое замыкание", col=Color.GhostWhite} },  { 2 , new z5eventTab() { str = "Тревога 1", col=Color.LightCoral} },  { 3  , new z5eventTab() { str = "Тревога 2", col=Color.LightCoral} }, { 4  , new z5eventTab() { str = "Норма", col=Color.LightGreen} }, { 5  , new z5eventTab() { str = "Тампер", col=Color.LightCoral } }, {6 , new z5eventTab() {str = "Разряд АКБ", col=Color.LightCoral}},  { 7 , new z5eventTab() {str = "Отсутствие 220В", col=Color.LightCoral}},
         {8 , new z5eventTab() {str = "Пожар" , col=Color.LightCoral }},  { 9 , new z5eventTab() {str = "Кнопка" , col=Color.Yellow }},  { 10, new z5eventTab() {str = "Двери" , col=Color.Violet }},  { 11, new z5eventTab() {str = "Tmp0" , col=Color.GhostWhite }},{ 12, new z5eventTab() {str = "Tmp1" , col=Color.GhostWhite }},  {13, new z5eventTab() {str = "Tmp2" , col=Color.GhostWhite }},  {14, new z5eventTab() {str = "Tmp3" , col=Color.GhostWhite }},  { 15, new z5eventTab() {str = "Tmp4" , col=Color.GhostWhite }}
};

/// <summary>
/// Events for codes 0 to 3, looked up without any offset.
/// </summary>
public Dictionary<byte, z5eventTab> z5event0 = new Dictionary<byte, z5eventTab>() {
         { 0,new z5eventTab { str = "Проход по карте ", col=Color.SkyBlue} },
        { 1 ,new z5eventTab { str = "Постановка на охрану картой ", col=Color.BlueViolet} },
        {2 , new z5eventTab() { str = "Устройство сброшено", col=Color.LightCoral} },
        {3  , new z5eventTab() { str = "Снятие с охраны картой ", col=Color.BlueViolet} }
    };
public Dictionary<byte, z5eventTab> z5event1 = new Dictionary<byte, z5eventTab>() {
         { 0,new z5eventTab { str = "Перепостановка на охрану картой ", col=Color.BlueViolet} }};

public evnt_t() {

}


    /// <summary>
    /// Возмоные оиписания
    /// событий
    /// </summary>
    public z5eventTab getEvnt(byte c) {
            // Every byte value lands on an existing key, so no lookup can throw: 0 to 3 use
            // z5event0, 4 to 66 use the loop table, 67 uses z5event1 and anything higher gets the
            // placeholder.
            var ret = new z5eventTab();
            // Codes 68 and above are beyond the known tables and map to a fixed placeholder.
            if (c > 3 + (16 * 4)) {
                return new z5eventTab {
                    str = "Event > 67",
                        col = Color.GhostWhite
                };
            }
            // Codes 67 only lands here (c > 66 and not > 67), giving index 0 of z5event1 after
            // subtracting 67.
            if (c > 2 + (16 * 4)) {
                c -= 3 + (16 * 4);
                ret.str = z5event1[c].str;
                ret.col = z5event1[c].col;
            } else if (c > 3) {
                // Codes 4 to 66 are loop events: after subtracting 4, the high bits give the loop
                // number counted from 1 and the low four bits give the event. Example: code 37
                // gives 33, loop (33 >> 4) + 1 = 3, event 33 & 0x0F = 1.
                c -= 4;
                var shlf = (c >> 4) + 1;
                c &= 0x0F;
                ret.str = $"Шлейф {shlf}: " + 
                    z5eventSHLF[c].str;
                ret.col = z5eventSHLF[c].col;
            } else {
                ret.str = z5event0[c].str;
                ret.col = z5event0[c].col;
            }
            return ret;
        }


    }
    /// <summary>
    /// A description and its display color.
    /// </summary>
    public class z5eventTab {
        public string str { get; set; }
        public Color col { get; set; }
    }
}
