namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	public enum GalsavanButtonStyle
	{
	  	
	      
	          Default = 0,
	      
	      
	          Light = 1,
	      
	      
	          Transparent = 2,
	      
	      
	          Warning = 3,
	      
	      
	          WarningTransparent = 4,
	      	}
}
