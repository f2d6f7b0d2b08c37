namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// |ТИП|КЛАСС|Реализация объекта данных типа "Денежная сумма"
    /// </summary>
    public class CDalvidexCurrency : CDalvidexDataObject
	{
        /// <summary>
        /// |КОНТ|Конструктор класса
        /// </summary>
        /// <param name="Owner">Объект-владелец текущего менеджера данных</param>
       public CDalvidexCurrency(CDalvidexDataCollection Owner) 
			: base(Owner)
        {
		}
    }
}
