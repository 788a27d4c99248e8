using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SDK.Core.IPC;
using SDK.Core.IPC.Attributes;
using SDK.Core.IPC.Providers;
using SDK.Core.IPC.Responses;
using Xunit;

namespace SDK.Tests.Core;

public class ControllerProviderTests
{
    public sealed record Numbers(int A, int B);

    public sealed class CalcMessage : ITopLevelMessage
    {
        public object? Sum { get; set; }

        public object? Negate { get; set; }

        public object? Add { get; set; }

        public void Assign(string name, object value)
        {
            if (name == nameof(Sum)) Sum = value;
            if (name == nameof(Negate)) Negate = value;
            if (name == nameof(Add)) Add = value;
        }
    }

    [Controller("Calc")]
    public sealed class CalcController : IController
    {
        public ITopLevelMessage CreateMessage() => new CalcMessage();

        [Method("Sum")]
        public int Sum(Numbers numbers) => numbers.A + numbers.B;

        [Method("Negate")]
        public Task<int> Negate(Numbers numbers) => Task.FromResult(-numbers.A);

        [Method("Add")]
        public int Add(int a, Numbers more) => a + more.A + more.B;

        public int Stored { get; private set; }

        [Method("Store")]
        public async Task Store(Numbers numbers)
        {
            await Task.Yield();
            Stored = numbers.A;
        }
    }

    private static ControllerProvider CreateProvider(CalcController? controller = null)
    {
        var services = new ServiceCollection()
            .AddTransient<ControllerMethodsProvider>()
            .AddTransient<MethodProvider>()
            .BuildServiceProvider();
        return new ControllerProvider(services, controller ?? new CalcController());
    }

    private static string Request(DateTime timeStamp, string controller, string methods) =>
        new JObject { ["Id"] = Guid.NewGuid(), ["TimeStamp"] = timeStamp, [controller] = JObject.Parse(methods) }.ToString();

    [Fact]
    public void RequestReachesMethodsAndAnswersComeBack()
    {
        var answer = CreateProvider().Execute(Request(DateTime.UtcNow, "Calc", "{\"Sum\":{\"A\":2,\"B\":3},\"Negate\":{\"A\":7}}"));

        var response = JsonMessageConverter.DeserializeObject<RootResponse>(answer);
        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        Assert.Equal(5, response.Controllers["Calc"]["Sum"]!.Value<int>());
        Assert.Equal(-7, response.Controllers["Calc"]["Negate"]!.Value<int>());
    }

    [Fact]
    public void MethodsOfSeveralArgumentsOrAPlainTaskAnswer()
    {
        var controller = new CalcController();

        var answer = CreateProvider(controller).Execute(Request(DateTime.UtcNow, "Calc", "{\"Add\":{\"a\":1,\"more\":{\"A\":2,\"B\":3}},\"Store\":{\"A\":7}}"));

        var response = JsonMessageConverter.DeserializeObject<RootResponse>(answer);
        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        Assert.Equal(6, response.Controllers["Calc"]["Add"]!.Value<int>());
        Assert.Equal(7, controller.Stored);
    }

    [Fact]
    public void StaleRequestGetsNoAnswer()
    {
        Assert.Null(CreateProvider().Execute(Request(DateTime.UtcNow.AddSeconds(-45), "Calc", "{\"Sum\":{\"A\":2,\"B\":3}}")));
    }

    [Theory]
    [InlineData("Other", "{\"Sum\":{}}", "'Other' controller is not registered.")]
    [InlineData("Calc", "{\"Divide\":{}}", "'Calc' doesn't contain 'Divide' method.")]
    public void UnknownControllerOrMethodIsAFailure(string controller, string methods, string text)
    {
        var response = JsonMessageConverter.DeserializeObject<RootResponse>(CreateProvider().Execute(Request(DateTime.UtcNow, controller, methods)));

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.Equal(text, response.FailureText);
        Assert.Empty(response.Controllers);
    }
}
