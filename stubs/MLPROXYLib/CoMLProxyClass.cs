/*
 * Stand-in for the MediaLooks MLProxy protection object (namespace MLPROXYLib), holding only what
 * the code calls. It keeps the text and numbers it is given and reads nothing inside them.
 */
namespace MLPROXYLib;

public class CoMLProxyClass
{
    private string text = string.Empty;
    private int data1, data2, data3, data4;

    /// <summary>Keeps the text as given.</summary>
    public void PutString(string text) => this.text = text ?? string.Empty;

    /// <summary>The first two numbers last given to SetData (0 and 0 before any).</summary>
    public void GetData(out int first, out int second)
    {
        first = this.data1;
        second = this.data2;
    }

    /// <summary>Keeps the four numbers as given.</summary>
    public void SetData(int a, int b, int c, int d) =>
        (this.data1, this.data2, this.data3, this.data4) = (a, b, c, d);
}
