-- Sample data for the collector (JLXT): an Ethernet station E1 with a pulse and a differential-pressure
-- point, a GPRS station G0 of meter type 0 with two points, a GPRS station G5 of meter type 5 with two
-- meters, their flowmeter ranges, and a loss balance of each type. Stations listen and connect on
-- 127.0.0.1; the device stand-ins for them are started as README.md shows.
insert into sys_organise (org_id, org_name, parent_org_id, state, plc, ip, port, nettype, devicetype, readtimespan, tbtime) values
    ('D1', '一号作业区', '', '启用', '0', '', '', '', '', '', ''),
    ('E1', '以太网站', 'D1', '启用', '1', '127.0.0.1', '5020', '0', '0', '500', ''),
    ('G0', 'GPRS站', 'D1', '启用', '1', '127.0.0.1', '6000', '1', '0', '1000', ''),
    ('G5', '外置站', 'D1', '启用', '1', '127.0.0.1', '6005', '1', '5', '1000', '');

insert into rv2_baseinfo (id, xh, jld_id, jld_name, station_name, device_id, plc, flowmeter_type, azdd, readparflag) values
    ('1', 'XH1', '0', 'E1脉冲计量点', 'E1', '0', '1', '脉冲', 'E1-A', ''),
    ('2', 'XH2', '1', 'E1差压计量点', 'E1', '0', '1', '差压', 'E1-B', ''),
    ('3', 'XH3', '0', 'G0一号', 'G0', '0', '1', '差压', 'G0-A', ''),
    ('4', 'XH4', '1', 'G0二号', 'G0', '0', '1', '差压', 'G0-B', ''),
    ('5', 'XH5', '0', 'G5一号', 'G5', '0', '1', '外置', 'G5-A', ''),
    ('6', 'XH6', '1', 'G5二号', 'G5', '0', '1', '外置', 'G5-B', '');

insert into 测量设备台帐 (clsbmc, ccbh, clfw, sycfdd, zt) values
    ('涡轮流量计', 'T-001', '(0～100)', 'E1-A', '在用'),
    ('超声波流量计', 'U-001', '(10～500)', 'G5-A', '在用');

insert into rv2_trans_config (id, trans_name, in_points, out_points, dept_id, station_id, trans_type, re_dept_id) values
    (1, 'E1至G5管线', '1,2', '5', 'D1', '', '管线输差', 'D1'),
    (2, 'G0站输差', '3', '4', 'D1', 'G0', '站场输差', 'D1'),
    (3, 'G5自定义输差', '6', '5', 'D1', '', '自定义输差', 'D1');
