/*
 * Decides on each call whether to show NagForm. The first three calls never do. After that, a
 * previously declined dialog forces one on every call. Otherwise the chance rises from 0.1 by 0.2
 * per call, giving about 0.1, 0.3, 0.5, 0.7, and then stays capped at 0.9. Check returns true when
 * no dialog is shown or the dialog ends with OK.
 */
using System;
using System.Linq;

namespace MiteFen
{
    class Nag
    {
        private const int FreeCalls = 3;
        private const int MaxNags = 8;
        private const double ProbabilityStart = 0.1;
        private const double ProbabilityCap = 0.9;
        private const double ProbabilityStep = 0.2;

        private int _count;
        private int _countNags;
        private double _probability;
        private bool _lastResult = true;
        private readonly Manager _manager;
        private readonly Random _random = new Random();

        public Nag(Manager manager)
        {
            _manager = manager;
        }

        public bool Check()
        {
            var doNag = false;

            // 3 call-free execs
            if (++_count > FreeCalls)
            {
                // never twice in a row
                if (!_lastResult)
                {
                    doNag = true;
                }
                else
                {
                    // The chance grows on every eligible call, whether or not that call actually
                    // nags.
                    _probability = _probability == 0.0 ? ProbabilityStart : Math.Min(_probability + ProbabilityStep, ProbabilityCap);
                    doNag = _random.NextDouble() <= _probability;
                }
            }

            if (!doNag)
                return true;

            // Nag
            using (NagForm naggy = new NagForm(_manager, ++_countNags > MaxNags))
            {
                naggy.ShowDialog(GL.ExcelWindow);
                // Any result other than OK, such as closing the form, makes Check return false and
                // forces the next eligible call to nag.
                _lastResult = naggy.DialogResult == System.Windows.Forms.DialogResult.OK;
            }
            return _lastResult;
        }
    }
}
