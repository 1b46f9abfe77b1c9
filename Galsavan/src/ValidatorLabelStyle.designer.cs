namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	/// <title>ValidatorLabelStyle</title>
	public enum ValidatorLabelStyle
	{
	  	
	      
	          Label = 0,
	      
	      
	          Banner = 1,
	      	}
}
