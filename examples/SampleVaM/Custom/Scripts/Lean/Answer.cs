/// <summary>
/// Its ToString builds the text "6 x 7 = 42", computing the product at run time.
/// </summary>
public class Answer
{
    public override string ToString()
    {
        return "6 x 7 = " + (6 * 7);
    }
}
