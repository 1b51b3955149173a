namespace TalriRia.ViewModels;

public enum MainDataLoadingState
{
    Initial,     // Начальное состояние
    Loading,     // Данные грузятся
    Success,     // Данные успешно загружены
    Error        // Ошибка загрузки данных
}
