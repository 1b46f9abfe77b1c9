namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	/// <title>TagDisplayColor</title>
	public enum TagDisplayColor
	{
	  	
	      
	          Default = 0,
	      
	      
	          Blue = 1,
	      
	      
	          Green = 2,
	      	}
}
