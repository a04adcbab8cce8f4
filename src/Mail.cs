/// <summary>
/// readTS is 0 until the mail is read.
/// </summary>
public class Mail
{
	public int mailID;
	public long readTS;
}
