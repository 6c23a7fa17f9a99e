<?xml version="1.0" standalone="yes"?>
<ECL_configuration>
  <Group _GroupNo_="1" Name="Heating">
    <Param PNU="11011" Type="I16" Scale="10" Unit="°C" Writable="TRUE" Descrip="Set by the product setup" Value="22" ProdWrite="TRUE">Comfort room temperature</Param>
    <Param PNU="11012" Type="I16" Scale="10" Unit="°C" Writable="TRUE" Descrip="Set by the product setup" Value="17.5" ProdWrite="TRUE">Saving room temperature</Param>
    <Param PNU="11174" Type="I16" Scale="1" Unit="°C" Writable="TRUE" Descrip="Set by the product setup" Value="45" ProdWrite="TRUE">Max. flow temperature</Param>
    <Param PNU="11177" Type="I16" Scale="1" Unit="°C" Writable="TRUE" Descrip="Set by the product setup" Value="20" ProdWrite="TRUE">Min. flow temperature</Param>
    <Param PNU="11175" Type="I16" Scale="10" Unit="" Writable="TRUE" Descrip="Set by the product setup" Value="0.8">Heat curve</Param>
    <Param PNU="10302" Type="I32" Scale="100" Unit="K" Writable="TRUE" Descrip="Set by the product setup" Value="-1.5" ProdWrite="TRUE">Flow temperature offset</Param>
  </Group>
  <DeviceInfo>
    <Customer />
    <Description>ECL310 A266_1 V03 floor heating</Description>
    <DeviceInfo>ECL310 v3_18 r8400</DeviceInfo>
    <AppInfo>A266_1 V03</AppInfo>
    <ImperfectModelMatch>False</ImperfectModelMatch>
    <UnknownModelMatch>False</UnknownModelMatch>
  </DeviceInfo>
  <ProductionInfo>
    <Name>Floor heating house</Name>
    <Application>A266_1 V03</Application>
    <Language>Text_English</Language>
    <Description>Floor heating: comfort 22 °C, saving 17.5 °C, flow 20-45 °C</Description>
    <IconUrl />
  </ProductionInfo>
</ECL_configuration>
