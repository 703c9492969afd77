namespace WelraVex.Forms
{
	/// <summary>Why the contact form was opened; sent with the message.</summary>
	public enum Purpose
	{
		Review,
		Help,
		ExtendedTrial,
		PostRating,
		RenewalContact,
		Frown
	}

	/// <summary>What the user did with the contact form; sent with the message.</summary>
	public enum FormAction
	{
		None,
		Send,
		Cancel
	}

	/// <summary>How a contact message went out: posted to the contact API, or handed to the browser's web form.</summary>
	public enum Method
	{
		ApiCall,
		Browser
	}
}
