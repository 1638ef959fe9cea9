/*
 * Names the supported credit card brands as enum values.
 */
namespace Edge.Common.Math
{
	public enum CreditCardType
	{
        Visa,
		MasterCard,
		AmericanExpress,
		Discover,
		BankCard,
		DinersClub,
		JCB,
	}
}
