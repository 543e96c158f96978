using System;

namespace AppLib.Lib.Comm {
    /// <summary>
    /// <para>Definuje strukturu asynchronního ètení/zápisu portu.</para>
    /// <para>Èasy jsou vedeny v sekundách. Algorytmy nejsou závislé na rychlosti komunikace.</para>
    /// <para>Parametry jsou definovány takto: (napø. universální parametry prose: 5/200/1000 ms; bez poruchovì reset: 20/200/1000 ms)</para>
    /// <para>  1) zpo¾dìní pøed pøipojením stanice mimo aktivní komunikaci  (min. 20us pro otoèný ètenáø)</para>
    /// <para>  2) pro rychlé pøemostìní spodní èásti OP (default 5ms)(5 - 10 ms, timeout pro odpovìï, timeout se
    ///        projeví (odhlášení), pokud stanice za jeden timeout alespoò jednou pøijme platnou zprávu</para>
    /// <para>  3) TransmitTimeout - zpo¾dìní pøed vysláním dotazu od pøíchodu platné odpovìdi od dalí stanice</para>
    /// <para>  4) MaxSpace - maximální mezera mezi znaky pøi pøíjmu zprávy</para>
    /// <para>  5) CharcterTime - doba pro odeslání jednoho znaku (DataBits + StartBit + StopBits + ParityBit)/ BitRate</para>
    /// </summary>
    public class CommTimeout {
        public double TransmitTimeout = 1.0;    //* 1.zpo¾dìní pøed pøipojením stanice (sekundy) - delay btw serial messasages from stations
        public double InitTimeout = 1.0;        // initial timeout (default 1.00) - timeout do doby pøedpokládaného pøíchodu struktury zprávy
        public double TotalTimeout = 1.0;       // total timeout (default 1.00)
        /// <summary>
        /// Defaults to 0, which TimeoutToMs turns into a wait of 0 ms, so a connect attempt with
        /// this left unset expires at once.
        /// </summary>
        public double ConnectTimeout;           // connect timeout
        /// <summary>
        /// Time for one character on the wire. A serial line's value follows from (data + start +
        /// stop + parity bits) divided by the bit rate.
        /// </summary>
        public double CharcterTime = 100E-6;    // default 100us = 10Mbd
        public double MaxSpace = 0.5;	// max space in data

        /// <summary>
        /// Vypoèítá timeout pro odeslání => transmit timeout + sendcharcters * CharacterTime
        /// </summary>
        /// <param name="send_charcters">Poèet znakù k odeslání</param>
        /// <returns>Èas timeoutu v sekundách</returns>
        public double GetTransmitTimeout(int send_charcters = 0) { return TransmitTimeout + send_charcters * CharcterTime; }
        /// <summary>
        /// Vypoèítá timeout pro zaèátek pøíjmu => InitTimeout + sendcharcters*charcter_time
        /// </summary>
        /// <param name="send_charcters">Poèet znaku k odeslání</param>
        /// <returns>Timeoutv sekundách</returns>
        public double GetStartTimeout(int send_charcters = 0) { return InitTimeout + send_charcters * CharcterTime; }
        /// <summary>
        /// Vypoèítá celkový timeout pøíjmu => TotalTimeout + send_charcters * CharacterTime
        /// </summary>
        /// <param name="send_charcters">Poèet znakù k odeslání</param>
        /// <returns>Timeout pøíjmu</returns>
        public double GetTotalTimeout(int send_charcters = 0) { return TotalTimeout + send_charcters * CharcterTime; }
        /// <summary>
        /// Pøevede èas tiemoutu na milisekundy mezimezi 0 et uint.MaxValue
        /// </summary>
        /// <param name="time">Èas v sekundách</param>
        /// <returns>Èas timeoutu v milisekundách</returns>
        public static int TimeoutToMs(double time) { return (int)(1000d * Math.Max(time, 0d)); }
	}
}
