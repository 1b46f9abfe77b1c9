namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	/// <title>SearchTagContext</title>
	public enum SearchTagContext
	{
	  	
	      
	          Atc = 0,
	      
	      
	          Icd = 1,
	      	}
}
