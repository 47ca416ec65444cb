using CyreNex;

namespace SquareCalc
{
    // A Standard or IronPython calculator: the square of an item, plus the data given to CalcArray
    public class Square : Std0Calculator
    {
        public Square()
            : base()
        {
        }

        public Square(object dataIni)
            : base(dataIni)
        {
        }

        public override object Calculate(object pmts)
        {
            // pmts must be a boxed int; 3 with data 100 gives 109.
            int x = (int)pmts;
            return x * x + (m_data == null ? 0 : (int)m_data);
        }
    }
}
