namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using System.ComponentModel;
	
	
			
	/// <title>PatientInsuranceProvider</title>
	public enum PatientInsuranceProvider
	{
	  
	          [Description("")]
	          [Description2Attribute("")]
	          None = 0,
	          
	      
	          [Description("Gesetzliche Krankenversicherung")]
	          [Description2Attribute("GKV")]
	          NationalHealthInsurance = 1,
	          
	      
	          [Description("Private Krankenversicherung")]
	          [Description2Attribute("PKV")]
	          PrivateHealthInsurance = 2,
	          
	      
	          [Description("Berufsgenossenschaft")]
	          [Description2Attribute("BG")]
	          ProfessionalAssociation = 3,
	          
	      
	          [Description("Selbstzahler")]
	          [Description2Attribute("SEL")]
	          SelfPayor = 4,
	          
	      
	          [Description("Sozialamt")]
	          [Description2Attribute("SOZ")]
	          SocialWelfare = 5,
	          
	      
	          [Description("gesetzliche Pflegeversicherung")]
	          [Description2Attribute("GPV")]
	          NationalNursingInsurance = 6,
	          
	      
	          [Description("private Pflegeversicherung")]
	          [Description2Attribute("PPV")]
	          PrivateNursingInsurance = 7,
	          
	      
	          [Description("Beihilfe")]
	          [Description2Attribute("BEI")]
	          Assistance = 8,
	          
	      
	          [Description("Sonstige Kostenträger")]
	          [Description2Attribute("SKT")]
	          OtherPayor = 9,
	          
	      
	          [Description("Unfallkassen")]
	          [Description2Attribute("UK")]
	          AccidentPayor = 10,
	      	}
}
