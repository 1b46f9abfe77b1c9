namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using ZalvoVel.Security;
	
	
			
	/// <title>ValidatorLabelStyle</title>
	public enum ValidatorLabelStyle
	{
	  	
	      
	          Label = 0,
	      
	      
	          Banner = 1,
	      	}
}
