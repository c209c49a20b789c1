using System;

namespace SeaDragon.Core
{
    /// <summary>
    /// Наблюдение за здоровьем дракона со стороны сервера: сколько раз оно снижалось и
    /// сколько секунд прошло от первого снижения до смерти.
    /// Считает, не решает — проверяемо отдельно от мира.
    /// </summary>
    public sealed class HealthTrack
    {
        public double Max;
        /// <summary>Шагов здоровья вниз: живого боя — много, пары камешков — один.</summary>
        public int Steps;
        public double FirstDropAt;
        public double LastDropAt;
        public double Lowest = double.NaN;

        public HealthTrack(double max) { Max = max; }

        /// <summary>Records a reading; returns true when health went down from the lowest seen so far.</summary>
        public bool Observe(double health, double now)
        {
            if (double.IsNaN(health)) return false;
            // Before any drop the first reading is compared with Max. If Max is not positive, that
            // reading only becomes Lowest and counts as no step.
            double prev = double.IsNaN(Lowest) ? (Max > 0d ? Max : double.NaN) : Lowest;
            if (double.IsNaN(prev)) { Lowest = health; return false; }
            // Only a new low counts. Rises, repeats and dips under 0.001 add nothing, so healing
            // and being hurt back to the same level adds no step.
            if (health >= prev - 0.001) return false;
            Lowest = health;
            Steps++;
            if (FirstDropAt <= 0d) FirstDropAt = now;
            LastDropAt = now;
            return true;
        }

        /// <summary>Seconds from the first drop to death, as the server counted them; 0 = never hurt.</summary>
        public double FightSeconds(double deathAt)
        {
            // FirstDropAt stays 0 until a drop, so 0 doubles as never hurt. The negated test also
            // returns 0 for NaN.
            if (!(FirstDropAt > 0d)) return 0d;
            return Math.Max(0d, deathAt - FirstDropAt);
        }
    }
}
